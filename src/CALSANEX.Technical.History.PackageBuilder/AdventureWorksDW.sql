-- The AdventureWorksDW catalog that the PackageBuilder reads, for the stand-in store:
-- sqlite3 AdventureWorksDW.db < AdventureWorksDW.sql
CREATE TABLE DimProduct (
    ProductKey INT PRIMARY KEY,
    EnglishProductName NVARCHAR(50)
);
CREATE TABLE FactInternetSales (
    ProductKey INT REFERENCES DimProduct (ProductKey),
    SalesOrderNumber NVARCHAR(20),
    SalesAmount MONEY
);
