-- The Analysis Services catalog that the row monitor reads, for the stand-in store: the cube's measure
-- is a column, whose one row the user sets as processing the cube would:
-- sqlite3 "Adventure Works DW 2008 SE.db" < "Adventure Works DW 2008 SE.sql"
CREATE TABLE RealTimeCube ("Internet Sales Facts Count" BIGINT);
