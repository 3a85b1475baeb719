-- The example database: work orders of the last months, the data mart that the charts read,
-- one dashboard view, chart views and the procedure that loads the data mart.
DROP TABLE IF EXISTS WorkOrder;
CREATE TABLE WorkOrder (
    WorkOrderId INTEGER PRIMARY KEY,
    Status TEXT,
    Priority TEXT NOT NULL,
    Respons TEXT,
    Hours REAL NOT NULL,
    EstimatedHours REAL NOT NULL,
    CreatedDate TEXT NOT NULL,
    ModifiedDate TEXT NOT NULL
);

DROP TABLE IF EXISTS DataMartWorkOrder;
CREATE TABLE DataMartWorkOrder (
    WorkOrderId INTEGER PRIMARY KEY,
    Status TEXT,
    Priority TEXT NOT NULL,
    Respons TEXT,
    Hours REAL NOT NULL,
    EstimatedHours REAL NOT NULL,
    CreatedDate TEXT NOT NULL,
    CreatedMonth TEXT NOT NULL,
    ModifiedDate TEXT NOT NULL
);

INSERT INTO WorkOrder VALUES
    (1, 'Closed', 'High', 'Jane Doe', 6, 4, datetime('now', '-400 days'), datetime('now', '-390 days')),
    (2, 'Closed', 'Low', 'Sam Hill', 2, 2, datetime('now', '-300 days'), datetime('now', '-280 days')),
    (3, 'Closed', 'Medium', 'Jane Doe', 3, 4, datetime('now', '-120 days'), datetime('now', '-100 days')),
    (4, 'Closed', 'High', 'Ann Lee', 8, 6, datetime('now', '-95 days'), datetime('now', '-90 days')),
    (5, 'Closed', 'Low', 'Sam Hill', 1.5, 2, datetime('now', '-70 days'), datetime('now', '-60 days')),
    (6, 'In Progress', 'High', 'Jane Doe', 5, 8, datetime('now', '-40 days'), datetime('now', '-3 days')),
    (7, 'Closed', 'Medium', 'Ann Lee', 4, 3, datetime('now', '-35 days'), datetime('now', '-30 days')),
    (8, 'In Progress', 'Medium', 'Sam Hill', 2, 5, datetime('now', '-20 days'), datetime('now', '-2 days')),
    (9, 'Open', 'High', NULL, 0, 4, datetime('now', '-6 days'), datetime('now', '-6 days')),
    (10, 'Open', 'Low', 'Jane Doe', 0, 1, datetime('now', '-2 days'), datetime('now', '-1 days')),
    (11, NULL, 'Medium', NULL, 0, 2, datetime('now', '-1 days'), datetime('now', '-1 days'));

INSERT INTO DashboardViewDefinition VALUES ('WorkOrders', 'Work Orders', 'DataMartWorkOrder', 'CreatedDate');

INSERT INTO GridView VALUES
    (1, 'Work orders by status', 'Dashboard.KpiView', 'Chart', NULL),
    (2, 'My hours by month', 'Dashboard.KpiView', 'Chart', 7),
    (3, 'Hours of another technician', 'Dashboard.KpiView', 'Chart', 8),
    (4, 'Work order grid', 'Dashboard.KpiView', 'Grid', NULL);

-- Loads the data mart: every work order when no threshold is given, else those changed within
-- the last @RecalcThresholdInMinutes minutes.
INSERT INTO StoredProcedure VALUES ('DataMart$LoadAll', '
    DELETE FROM DataMartWorkOrder WHERE @RecalcThresholdInMinutes IS NULL OR WorkOrderId IN
        (SELECT WorkOrderId FROM WorkOrder WHERE ModifiedDate >= datetime(''now'', -@RecalcThresholdInMinutes || '' minutes''));
    INSERT INTO DataMartWorkOrder
        SELECT WorkOrderId, Status, Priority, Respons, Hours, EstimatedHours, CreatedDate, strftime(''%Y-%m'', CreatedDate), ModifiedDate
        FROM WorkOrder WHERE @RecalcThresholdInMinutes IS NULL
            OR ModifiedDate >= datetime(''now'', -@RecalcThresholdInMinutes || '' minutes'');');
