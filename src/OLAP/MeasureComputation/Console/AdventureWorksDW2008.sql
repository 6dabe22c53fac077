-- The SQL Server catalog that the row monitor reads and writes, for the stand-in store:
-- sqlite3 AdventureWorksDW2008.db < AdventureWorksDW2008.sql
CREATE TABLE FactRealTimeInternetSales (ProductKey INT, SalesOrderNumber NVARCHAR(20), SalesAmount MONEY);
CREATE TABLE FactRealTimeSampleData (ProductKey INT, SalesOrderNumber NVARCHAR(20), SalesAmount MONEY);
CREATE TABLE RealTimeMonitor ([Timestamp] DATETIME, [SQL] BIGINT, [OLAP] BIGINT);
