-- The dashboard's statistics tables (dashborad.db3), with the columns of DBModel's clientInfo and
-- alarmInfo; DBHelper applies this to a new database file.
CREATE TABLE clientInfo (
    type INTEGER NOT NULL,
    dataTime DATETIME NOT NULL,
    runValue INTEGER NOT NULL,
    unRunValue INTEGER NOT NULL,
    useValue INTEGER NOT NULL,
    unUseValue INTEGER NOT NULL,
    devUseValue INTEGER NOT NULL,
    devUnUseValue INTEGER NOT NULL,
    diskUseValue INTEGER NOT NULL,
    diskTotalValue INTEGER NOT NULL,
    licStatus INTEGER NOT NULL
);
CREATE TABLE alarmInfo (
    msgNo INTEGER NOT NULL,
    msgTime DATETIME NOT NULL,
    msgInfo TEXT
);
