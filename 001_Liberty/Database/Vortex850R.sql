-- Base schema of Vortex850R.s3db: the tables Liberty reads and writes but never creates.
-- SQLiteLogHandler.CheckAndUpdateDBVersion upgrades it from DBVersion 0.0 to 1.4
-- (PartUniqueID, tblPaperProfiles, tblWarranty, Statistics, Head are added there).
-- Counter columns are NUMERIC: the code unboxes them as decimal.

CREATE TABLE tblParameters (
    ParameterName  TEXT NOT NULL PRIMARY KEY,
    ParameterType  TEXT,
    ParameterValue TEXT
);
INSERT INTO tblParameters (ParameterName, ParameterType, ParameterValue) VALUES ('DBVersion', 'Number', '0');
INSERT INTO tblParameters (ParameterName, ParameterType, ParameterValue) VALUES ('DBSubVersion', 'Number', '0');

CREATE TABLE tblStatistics (
    ParameterName TEXT NOT NULL PRIMARY KEY,
    LastJob       TEXT,
    PrintHead     TEXT,
    PrintEngine   TEXT,
    Printer       TEXT
);
INSERT INTO tblStatistics VALUES ('NumberOfJobs',   '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('LabelsPrinted',  '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('PrintedLength',  '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('PrintedArea',    '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('TotalInk',       '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('PrintedInk',     '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('MaintenanceInk', '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('OtherInk',       '0', '0', '0', '0');
INSERT INTO tblStatistics VALUES ('NumberOfCuts',   '0', '0', '0', '0');

-- Key 1 = baseline reading, 2 = current reading, 3 = last delta, 4 = current job (123 is the swap slot).
CREATE TABLE tblCountersLastJob (
    Key           INTEGER PRIMARY KEY,
    PrintingSpeed INTEGER DEFAULT 0,
    LastUpdated   TEXT,
    JobStatus     TEXT,
    NumberOfJobs  NUMERIC DEFAULT 0,
    InkTotal_P NUMERIC DEFAULT 0, InkC_P NUMERIC DEFAULT 0, InkM_P NUMERIC DEFAULT 0, InkY_P NUMERIC DEFAULT 0, InkK1_P NUMERIC DEFAULT 0, InkK2_P NUMERIC DEFAULT 0,
    InkTotal_M NUMERIC DEFAULT 0, InkC_M NUMERIC DEFAULT 0, InkM_M NUMERIC DEFAULT 0, InkY_M NUMERIC DEFAULT 0, InkK1_M NUMERIC DEFAULT 0, InkK2_M NUMERIC DEFAULT 0,
    InkTotal_O NUMERIC DEFAULT 0, InkC_O NUMERIC DEFAULT 0, InkM_O NUMERIC DEFAULT 0, InkY_O NUMERIC DEFAULT 0, InkK1_O NUMERIC DEFAULT 0, InkK2_O NUMERIC DEFAULT 0,
    PrintedLength NUMERIC DEFAULT 0,
    PrintedArea   NUMERIC DEFAULT 0,
    LabelsPrinted NUMERIC DEFAULT 0,
    NumberOfCuts  NUMERIC DEFAULT 0,
    OperationTime NUMERIC DEFAULT 0,
    PrintingTime  NUMERIC DEFAULT 0
);
INSERT INTO tblCountersLastJob (Key) VALUES (1);
INSERT INTO tblCountersLastJob (Key) VALUES (2);
INSERT INTO tblCountersLastJob (Key) VALUES (3);
INSERT INTO tblCountersLastJob (Key) VALUES (4);

-- Rows are inserted per new printhead / print engine (speeds 0, 6, 12) by CheckPartReplacement.
CREATE TABLE tblCountersByPrintHead (
    PrintHeadKey  INTEGER,
    PrintingSpeed INTEGER,
    NumberOfJobs  NUMERIC DEFAULT 0,
    InkTotal_P NUMERIC DEFAULT 0, InkC_P NUMERIC DEFAULT 0, InkM_P NUMERIC DEFAULT 0, InkY_P NUMERIC DEFAULT 0, InkK1_P NUMERIC DEFAULT 0, InkK2_P NUMERIC DEFAULT 0,
    InkTotal_M NUMERIC DEFAULT 0, InkC_M NUMERIC DEFAULT 0, InkM_M NUMERIC DEFAULT 0, InkY_M NUMERIC DEFAULT 0, InkK1_M NUMERIC DEFAULT 0, InkK2_M NUMERIC DEFAULT 0,
    InkTotal_O NUMERIC DEFAULT 0, InkC_O NUMERIC DEFAULT 0, InkM_O NUMERIC DEFAULT 0, InkY_O NUMERIC DEFAULT 0, InkK1_O NUMERIC DEFAULT 0, InkK2_O NUMERIC DEFAULT 0,
    PrintedLength NUMERIC DEFAULT 0,
    PrintedArea   NUMERIC DEFAULT 0,
    LabelsPrinted NUMERIC DEFAULT 0,
    NumberOfCuts  NUMERIC DEFAULT 0,
    OperationTime NUMERIC DEFAULT 0,
    PrintingTime  NUMERIC DEFAULT 0
);

CREATE TABLE tblCountersByPrintEngine (
    PrintEngineKey INTEGER,
    PrintingSpeed  INTEGER,
    LastUpdated    TEXT,
    NumberOfJobs   NUMERIC DEFAULT 0,
    InkTotal_P NUMERIC DEFAULT 0, InkC_P NUMERIC DEFAULT 0, InkM_P NUMERIC DEFAULT 0, InkY_P NUMERIC DEFAULT 0, InkK1_P NUMERIC DEFAULT 0, InkK2_P NUMERIC DEFAULT 0,
    InkTotal_M NUMERIC DEFAULT 0, InkC_M NUMERIC DEFAULT 0, InkM_M NUMERIC DEFAULT 0, InkY_M NUMERIC DEFAULT 0, InkK1_M NUMERIC DEFAULT 0, InkK2_M NUMERIC DEFAULT 0,
    InkTotal_O NUMERIC DEFAULT 0, InkC_O NUMERIC DEFAULT 0, InkM_O NUMERIC DEFAULT 0, InkY_O NUMERIC DEFAULT 0, InkK1_O NUMERIC DEFAULT 0, InkK2_O NUMERIC DEFAULT 0,
    PrintedLength  NUMERIC DEFAULT 0,
    PrintedArea    NUMERIC DEFAULT 0,
    LabelsPrinted  NUMERIC DEFAULT 0,
    NumberOfCuts   NUMERIC DEFAULT 0,
    OperationTime  NUMERIC DEFAULT 0,
    PrintingTime   NUMERIC DEFAULT 0
);

-- One row: the printer's overall totals (updated without a where clause or with "where 1").
CREATE TABLE tblCountersTotal (
    PrintHead     NUMERIC DEFAULT 0,
    PrintEngine   NUMERIC DEFAULT 0,
    LastUpdated   TEXT,
    NumberOfJobs  NUMERIC DEFAULT 0,
    InkTotal_P NUMERIC DEFAULT 0, InkC_P NUMERIC DEFAULT 0, InkM_P NUMERIC DEFAULT 0, InkY_P NUMERIC DEFAULT 0, InkK1_P NUMERIC DEFAULT 0, InkK2_P NUMERIC DEFAULT 0,
    InkTotal_M NUMERIC DEFAULT 0, InkC_M NUMERIC DEFAULT 0, InkM_M NUMERIC DEFAULT 0, InkY_M NUMERIC DEFAULT 0, InkK1_M NUMERIC DEFAULT 0, InkK2_M NUMERIC DEFAULT 0,
    InkTotal_O NUMERIC DEFAULT 0, InkC_O NUMERIC DEFAULT 0, InkM_O NUMERIC DEFAULT 0, InkY_O NUMERIC DEFAULT 0, InkK1_O NUMERIC DEFAULT 0, InkK2_O NUMERIC DEFAULT 0,
    PrintedLength NUMERIC DEFAULT 0,
    PrintedArea   NUMERIC DEFAULT 0,
    LabelsPrinted NUMERIC DEFAULT 0,
    NumberOfCuts  NUMERIC DEFAULT 0
);
INSERT INTO tblCountersTotal (PrintHead) VALUES (0);

-- Counters by printing speed (only read and updated by ReadCounters, UpdateCounters, IncrementAllCounters).
CREATE TABLE tblCounters (
    PrintingSpeed      INTEGER NOT NULL PRIMARY KEY,
    PrintHeadCounter   NUMERIC DEFAULT 0,
    PrintEngineCounter NUMERIC DEFAULT 0,
    InkUsageTotal      NUMERIC DEFAULT 0,
    InkUsageC          NUMERIC DEFAULT 0,
    InkUsageM          NUMERIC DEFAULT 0,
    InkUsageY          NUMERIC DEFAULT 0,
    InkUsageK1         NUMERIC DEFAULT 0,
    InkUsageK2         NUMERIC DEFAULT 0,
    PrintedLength      NUMERIC DEFAULT 0,
    LabelsPrinted      NUMERIC DEFAULT 0,
    NumberOfCuts       NUMERIC DEFAULT 0,
    OperationTime      NUMERIC DEFAULT 0,
    PrintingTime       NUMERIC DEFAULT 0
);
INSERT INTO tblCounters (PrintingSpeed) VALUES (0);
INSERT INTO tblCounters (PrintingSpeed) VALUES (6);
INSERT INTO tblCounters (PrintingSpeed) VALUES (12);

CREATE TABLE tblEvent (
    Key       INTEGER PRIMARY KEY,
    EventType INTEGER,
    EventDesc TEXT,
    TimeStamp TEXT
);

-- Key only grows: the latest row of a part is its current one, and counter rows refer to it.
CREATE TABLE tblPartReplacements (
    Key               INTEGER PRIMARY KEY AUTOINCREMENT,
    PartName          TEXT,
    PartUniqueID      TEXT,
    DateOfReplacement TEXT
);
