-- Tables that the Dashboard component and the platform's data access read.
DROP TABLE IF EXISTS DashboardViewDefinition;
CREATE TABLE DashboardViewDefinition (
    DashboardViewName TEXT NOT NULL PRIMARY KEY,
    ModuleName TEXT,
    TableName TEXT NOT NULL,
    TimeSliceField TEXT
);

DROP TABLE IF EXISTS GridView;
CREATE TABLE GridView (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    ViewKey TEXT NOT NULL,
    RenderType TEXT NOT NULL,
    TechnicianId INTEGER
);

-- The stand-in's stored procedures: each body is SQL run with the call's parameters bound.
DROP TABLE IF EXISTS StoredProcedure;
CREATE TABLE StoredProcedure (
    Name TEXT NOT NULL PRIMARY KEY,
    Body TEXT NOT NULL
);
