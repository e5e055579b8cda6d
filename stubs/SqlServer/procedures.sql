-- The database of the SQL Server stand-in (TdsServer.cs), kept in SQLite. The part before the first
-- "-- PROCEDURE" line makes the tables and the seed each time the stand-in starts. Each
-- "-- PROCEDURE name" block is that stored procedure, run with the call's parameters bound by name;
-- the first statement that returns columns is its result, with the columns in the order the
-- callers read them.

CREATE TABLE IF NOT EXISTS Gateway (MacAddress NVARCHAR PRIMARY KEY, MeasurementPeriod INT NOT NULL);
CREATE TABLE IF NOT EXISTS GatewayCommand (CommandId INTEGER PRIMARY KEY, MacAddress NVARCHAR NOT NULL, CommandText NVARCHAR NOT NULL, Sent BIT NOT NULL DEFAULT 0, SentTime NVARCHAR);
CREATE TABLE IF NOT EXISTS RawUnitValues (Id INTEGER PRIMARY KEY, UnitID NVARCHAR, Time NVARCHAR, RawData NVARCHAR, ValueCount INT, UnitInformation NVARCHAR, VersionType INT);
CREATE TABLE IF NOT EXISTS GatewayEvent (Id INTEGER PRIMARY KEY, GWMac NVARCHAR, OPCode NVARCHAR, MessageText NVARCHAR, Time NVARCHAR DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS GatewayError (Id INTEGER PRIMARY KEY, GWMac NVARCHAR, Error NVARCHAR, Time NVARCHAR DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS Point (PointId INTEGER PRIMARY KEY, PointName NVARCHAR, UnitID NVARCHAR, AlarmName NVARCHAR, AlarmLimit REAL, Description NVARCHAR);
CREATE TABLE IF NOT EXISTS Alarm (AlarmId INTEGER PRIMARY KEY, PointId INT, Value NVARCHAR, OnTime NVARCHAR, AlarmOff BIT NOT NULL DEFAULT 0, Queued BIT NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS EmailRecipient (Address NVARCHAR PRIMARY KEY, Detailed BIT NOT NULL);
CREATE TABLE IF NOT EXISTS SMSRecipient (Number NVARCHAR PRIMARY KEY, Detailed BIT NOT NULL);
CREATE TABLE IF NOT EXISTS EmailLog (EntryID INTEGER PRIMARY KEY, AlarmId INT, EmailAddress NVARCHAR, Detailed BIT, Sent BIT NOT NULL DEFAULT 0, SentOK BIT, EmailBodyText NVARCHAR);
CREATE TABLE IF NOT EXISTS SMSLog (EntryID INTEGER PRIMARY KEY, AlarmId INT, Number NVARCHAR, Detailed BIT, Sent BIT NOT NULL DEFAULT 0, SentOK BIT, Text NVARCHAR);
CREATE TABLE IF NOT EXISTS Outbox (Id INTEGER PRIMARY KEY, ToAddress NVARCHAR CHECK (ToAddress LIKE '%_@_%'), Subject NVARCHAR, Body NVARCHAR);
CREATE TABLE IF NOT EXISTS HeartBeat (Id INTEGER PRIMARY KEY, Time NVARCHAR DEFAULT CURRENT_TIMESTAMP);

INSERT OR IGNORE INTO Gateway VALUES ('001122334455', 60000);
INSERT OR IGNORE INTO GatewayCommand (CommandId, MacAddress, CommandText) VALUES (1, '001122334455', 'RESET=1');
INSERT OR IGNORE INTO Point VALUES (1, 'Freezer 1', '0011223344556677', 'High temperature', 1000, 'Freezer in the store room');
INSERT OR IGNORE INTO EmailRecipient VALUES ('alarms@example.com', 1);
INSERT OR IGNORE INTO SMSRecipient VALUES ('+4512345678', 1);

-- PROCEDURE SaveRawUnitValues
INSERT INTO RawUnitValues (UnitID, Time, RawData, ValueCount, UnitInformation, VersionType)
VALUES (@UnitID, @Time, @RawData, @ValueCount, @UnitInformation, @VersionType);

-- PROCEDURE RecordGWEvent_SP
INSERT INTO GatewayEvent (GWMac, OPCode, MessageText) VALUES (@GWMac, @OPCode, @MessageText);

-- PROCEDURE AddGatewayErrorMessage_SP
INSERT INTO GatewayError (GWMac, Error) VALUES (@GWMac, @Error);

-- PROCEDURE GetIxtenoGateWayResponse_SP
-- A gateway that is not in the Gateway table gets a 30 s period.
SELECT COALESCE((SELECT MeasurementPeriod FROM Gateway WHERE MacAddress = @GateWayMacAddress), 30000) AS MeasurementPeriod,
       COALESCE((SELECT CommandText FROM GatewayCommand WHERE MacAddress = @GateWayMacAddress AND Sent = 0 ORDER BY CommandId LIMIT 1), '') AS Command,
       COALESCE((SELECT CommandId FROM GatewayCommand WHERE MacAddress = @GateWayMacAddress AND Sent = 0 ORDER BY CommandId LIMIT 1), 0) AS CommandId;

-- PROCEDURE IxtenoGateWayCommandSent_SP
UPDATE GatewayCommand SET Sent = 1, SentTime = CURRENT_TIMESTAMP WHERE CommandId = @CommandId;

-- PROCEDURE EnviropointPointAlarmDetect_SP
-- A point alarms when the first value of its unit's newest reading is above its limit and it has
-- no alarm on already; each new alarm queues an e-mail and an SMS entry for every recipient.
INSERT INTO Alarm (PointId, Value, OnTime)
SELECT p.PointId, v.Value, CURRENT_TIMESTAMP
FROM Point p
JOIN (SELECT r.UnitID, substr(r.RawData, 1, instr(r.RawData || ',', ',') - 1) AS Value
      FROM RawUnitValues r
      WHERE r.Id = (SELECT Id FROM RawUnitValues WHERE UnitID = r.UnitID ORDER BY Time DESC, Id DESC LIMIT 1)) v ON v.UnitID = p.UnitID
WHERE CAST(v.Value AS REAL) > p.AlarmLimit
  AND NOT EXISTS (SELECT 1 FROM Alarm a WHERE a.PointId = p.PointId AND a.AlarmOff = 0);
INSERT INTO EmailLog (AlarmId, EmailAddress, Detailed) SELECT a.AlarmId, e.Address, e.Detailed FROM Alarm a, EmailRecipient e WHERE a.Queued = 0;
INSERT INTO SMSLog (AlarmId, Number, Detailed) SELECT a.AlarmId, s.Number, s.Detailed FROM Alarm a, SMSRecipient s WHERE a.Queued = 0;
UPDATE Alarm SET Queued = 1 WHERE Queued = 0;

-- PROCEDURE GetSystemTag_SP
-- The stand-in holds no licence: the expiry it gives is the start of the scale, long past.
SELECT 0 AS LicenceExpiry;

-- PROCEDURE HeartBeat_SP
INSERT INTO HeartBeat DEFAULT VALUES;

-- PROCEDURE GetPendingEmails_SP
SELECT l.EntryID, l.AlarmId, a.AlarmOff, p.PointId, p.PointName, p.AlarmName, l.EmailAddress, l.Detailed, a.Value, p.Description, a.OnTime
FROM EmailLog l JOIN Alarm a ON a.AlarmId = l.AlarmId JOIN Point p ON p.PointId = a.PointId
WHERE l.Sent = 0 ORDER BY l.EntryID;

-- PROCEDURE SendEmail_SP
-- The mail server is not rebuilt: a sent mail stays in the Outbox table, which, as a mail server
-- does, refuses a recipient that is no address.
INSERT INTO Outbox (ToAddress, Subject, Body) VALUES (@To, @Subject, @body1);

-- PROCEDURE FlagEmailLogAlarm_SP
UPDATE EmailLog SET Sent = 1, SentOK = @SentOK, EmailAddress = @EmailAddress, EmailBodyText = @EmailBodyText WHERE EntryID = @EntryID;

-- PROCEDURE GetPendingSMS_SP
SELECT l.EntryID, l.AlarmId, a.AlarmOff, p.PointId, p.PointName, p.AlarmName, l.Number, l.Detailed
FROM SMSLog l JOIN Alarm a ON a.AlarmId = l.AlarmId JOIN Point p ON p.PointId = a.PointId
WHERE l.Sent = 0 ORDER BY l.EntryID;

-- PROCEDURE FlagSMSLogAlarm_SP
UPDATE SMSLog SET Sent = 1, SentOK = @SentOK, Number = @Number, Text = @Text WHERE EntryID = @EntryID;
