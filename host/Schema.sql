-- SQL Server objects the task manager calls (DatabaseTaskTableFactory, DatabaseTaskTable,
-- DatabaseDemultiplexingOutputStore) for the four Spicy task types, and the table types SqlBuilder
-- passes long IN lists as. Run once on the TasksDatabase of App.config, e.g.
--   sqlcmd -S localhost -d Tasks -i host/Schema.sql
--
-- Every task type <t> (the type name in lower case) has the tables <t>s, <t>s_archive,
-- <t>s_instances and <t>s_identifiers and the procedures tasks_<t>_<op>. The columns of <t>s and
-- <t>s_archive are exactly the task's [SqlColumn]s, in the same order, because task rows are read
-- back by column name (SELECT *, OUTPUT inserted.*/DELETED.*) and archived column for column.
-- Task status: 0 Ready, 1 InProgress, 2 Completed, 3 Failed, 4 InProgressAndReady. Dates are UTC.
-- Count-changing procedures return one row of readycountchange, inprogresscountchange,
-- failedcountchange.

CREATE TYPE ListOfInt AS TABLE (id int NOT NULL)
CREATE TYPE ListOfLong AS TABLE (id bigint NOT NULL)
CREATE TYPE ListOfGuid AS TABLE (id uniqueidentifier NOT NULL)
CREATE TYPE ListOfString AS TABLE (id nvarchar(max) NULL)
-- SqlBuilder puts a clustered index on the copied list of every type but strings, so not max.
CREATE TYPE ListOfBytes AS TABLE (id varbinary(900) NULL)

-- The task types differ only in name and in their own columns: the templates below are filled in
-- per type ($t name; $columns, $params, $names, $xml its own columns as table columns, procedure
-- parameters, column names and values read from the XmlSerializer form of the task) and run.
DECLARE @types TABLE (name sysname, columns nvarchar(max), params nvarchar(max), names nvarchar(max), xmlvalues nvarchar(max))
INSERT INTO @types VALUES
	('recordlinkingtask', ', record_id uniqueidentifier NOT NULL', ', @record_id uniqueidentifier', ', record_id',
		', t.value(''./RecordID[1]'', ''uniqueidentifier'')'),
	('deleterecordtask', ', record_id uniqueidentifier NOT NULL', ', @record_id uniqueidentifier', ', record_id',
		', t.value(''./RecordID[1]'', ''uniqueidentifier'')'),
	('receiverecordgroupmutationstask', ', recordgroupmutationsxml varchar(max) NOT NULL, currentasof bigint NOT NULL',
		', @recordgroupmutationsxml varchar(max), @currentasof bigint', ', recordgroupmutationsxml, currentasof',
		', t.value(''./RecordGroupMutationsXml[1]'', ''varchar(max)''), t.value(''./CurrentAsOf[1]'', ''bigint'')'),
	('sendlinkingguidancetask', ', guidancexml varchar(max) NOT NULL', ', @guidancexml varchar(max)', ', guidancexml',
		', t.value(''./GuidanceXml[1]'', ''varchar(max)'')')

DECLARE @templates TABLE (seq int IDENTITY, body nvarchar(max))
INSERT INTO @templates (body) VALUES
('CREATE TABLE $ts (id int IDENTITY NOT NULL PRIMARY KEY, taskstatus int NOT NULL, logmessage nvarchar(max) NULL,
	priority int NOT NULL, retries int NOT NULL, inserteddate datetime NOT NULL, modifieddate datetime NOT NULL,
	processbegindate datetime NULL, processenddate datetime NULL, instance_id int NOT NULL$columns)
CREATE INDEX IX_$ts_next ON $ts (instance_id, taskstatus, priority, id)
CREATE TABLE $ts_archive (id int NOT NULL PRIMARY KEY, taskstatus int NOT NULL, logmessage nvarchar(max) NULL,
	priority int NOT NULL, retries int NOT NULL, inserteddate datetime NOT NULL, modifieddate datetime NOT NULL,
	processbegindate datetime NULL, processenddate datetime NULL, instance_id int NOT NULL$columns)
CREATE TABLE $ts_instances (id int IDENTITY NOT NULL PRIMARY KEY, name nvarchar(450) NOT NULL UNIQUE,
	ispaused bit NOT NULL DEFAULT 0, comments nvarchar(max) NULL, lastpausedunpausedbyuser_id uniqueidentifier NULL,
	lastpausedunpauseddate datetimeoffset NULL, completedtaskstime bigint NULL, completedtaskscount int NULL,
	shortestprocessingtime int NULL, longestprocessingtime int NULL, lastcompletedtaskdate datetimeoffset NULL,
	instancemode int NOT NULL DEFAULT 0)
CREATE TABLE $ts_identifiers (task_id int NOT NULL, patientrecordauthoritycode nvarchar(255) NULL,
	patientidentifier nvarchar(255) NULL, encounteridentifier nvarchar(255) NULL)'),

-- Instances (DatabaseTaskTableFactory, DatabaseDemultiplexingOutputStore).
('CREATE PROCEDURE tasks_$t_createinstance @instance_name nvarchar(450) AS
SET NOCOUNT ON
IF NOT EXISTS (SELECT * FROM $ts_instances WHERE name = @instance_name)
	INSERT INTO $ts_instances (name) VALUES (@instance_name)
SELECT id FROM $ts_instances WHERE name = @instance_name'),
('CREATE PROCEDURE tasks_$t_getinstances AS
SELECT id, name, ispaused, comments, lastpausedunpausedbyuser_id, lastpausedunpauseddate, completedtaskstime,
	completedtaskscount, shortestprocessingtime, longestprocessingtime, lastcompletedtaskdate, instancemode
FROM $ts_instances'),
('CREATE PROCEDURE tasks_$t_setinstancemode @name nvarchar(450), @mode int AS
UPDATE $ts_instances SET instancemode = @mode WHERE name = @name'),
('CREATE PROCEDURE tasks_$t_updateinstancecomments @id int, @comments nvarchar(max) AS
UPDATE $ts_instances SET comments = @comments WHERE id = @id'),
('CREATE PROCEDURE tasks_$t_setpausedstate @ispaused bit, @user_id uniqueidentifier, @id int AS
UPDATE $ts_instances SET ispaused = @ispaused, lastpausedunpausedbyuser_id = ISNULL(@user_id, lastpausedunpausedbyuser_id),
	lastpausedunpauseddate = SYSDATETIMEOFFSET()
WHERE id = @id'),

-- New tasks go in Ready.
('CREATE PROCEDURE tasks_$t_insert @priority int, @instance_id int$params AS
SET NOCOUNT ON
INSERT INTO $ts (taskstatus, priority, retries, inserteddate, modifieddate, instance_id$names)
VALUES (0, @priority, 0, GETUTCDATE(), GETUTCDATE(), @instance_id$values)
SELECT 1 AS readycountchange, 0 AS inprogresscountchange, 0 AS failedcountchange'),
('CREATE PROCEDURE tasks_$t_insertmany @instance_id int, @tasksxml xml AS
SET NOCOUNT ON
INSERT INTO $ts (taskstatus, priority, retries, inserteddate, modifieddate, instance_id$names)
SELECT 0, t.value(''./Priority[1]'', ''int''), 0, GETUTCDATE(), GETUTCDATE(), @instance_id$xml
FROM @tasksxml.nodes(''/*/*'') AS x(t)
SELECT @@ROWCOUNT AS readycountchange, 0 AS inprogresscountchange, 0 AS failedcountchange'),

-- Fetching takes the lowest priority values first, then the oldest, and sets them InProgress.
('CREATE PROCEDURE tasks_$t_getmany @instance_id int, @maxtasks int, @maximumPriority int AS
SET NOCOUNT ON;
WITH nexttasks AS (SELECT TOP (@maxtasks) * FROM $ts WITH (ROWLOCK, UPDLOCK, READPAST)
	WHERE instance_id = @instance_id AND taskstatus = 0 AND priority <= @maximumPriority ORDER BY priority, id)
UPDATE nexttasks SET taskstatus = 1, processbegindate = GETUTCDATE(), modifieddate = GETUTCDATE()
OUTPUT inserted.*'),
-- A completed task moves to the archive; returns its processing time in milliseconds.
('CREATE PROCEDURE tasks_$t_markcomplete @instance_id int, @id int, @logmessage nvarchar(max) AS
SET NOCOUNT ON
DELETE FROM $ts
OUTPUT deleted.id, 2, @logmessage, deleted.priority, deleted.retries, deleted.inserteddate, GETUTCDATE(),
	deleted.processbegindate, GETUTCDATE(), deleted.instance_id$deleted
INTO $ts_archive (id, taskstatus, logmessage, priority, retries, inserteddate, modifieddate, processbegindate,
	processenddate, instance_id$names)
WHERE id = @id AND instance_id = @instance_id
SELECT ISNULL((SELECT DATEDIFF(ms, processbegindate, processenddate) FROM $ts_archive WHERE id = @id), 0)'),
('CREATE PROCEDURE tasks_$t_markfailed @instance_id int, @id int, @logmessage nvarchar(max) AS
SET NOCOUNT ON
UPDATE $ts SET taskstatus = 3, logmessage = @logmessage, processenddate = GETUTCDATE(), modifieddate = GETUTCDATE()
WHERE id = @id AND instance_id = @instance_id AND taskstatus = 1
SELECT 0 AS readycountchange, -@@ROWCOUNT AS inprogresscountchange, @@ROWCOUNT AS failedcountchange'),
('CREATE PROCEDURE tasks_$t_markinprogressready @instance_id int AS
SET NOCOUNT ON
UPDATE $ts SET taskstatus = 0, modifieddate = GETUTCDATE() WHERE instance_id = @instance_id AND taskstatus = 1
SELECT @@ROWCOUNT AS readycountchange, -@@ROWCOUNT AS inprogresscountchange, 0 AS failedcountchange'),
('CREATE PROCEDURE tasks_$t_retry @id int AS
SET NOCOUNT ON
DECLARE @previous TABLE (taskstatus int)
UPDATE $ts SET taskstatus = 0, retries = retries + 1, modifieddate = GETUTCDATE()
OUTPUT deleted.taskstatus INTO @previous
WHERE id = @id AND taskstatus IN (1, 3)
SELECT (SELECT COUNT(*) FROM @previous) AS readycountchange,
	-(SELECT COUNT(*) FROM @previous WHERE taskstatus = 1) AS inprogresscountchange,
	-(SELECT COUNT(*) FROM @previous WHERE taskstatus = 3) AS failedcountchange'),
-- A completed task goes back from the archive as a new Ready task.
('CREATE PROCEDURE tasks_$t_retryarchive @id int AS
SET NOCOUNT ON
DELETE FROM $ts_archive
OUTPUT 0, deleted.logmessage, deleted.priority, deleted.retries + 1, deleted.inserteddate, GETUTCDATE(),
	deleted.instance_id$deleted
INTO $ts (taskstatus, logmessage, priority, retries, inserteddate, modifieddate, instance_id$names)
WHERE id = @id
SELECT @@ROWCOUNT AS readycountchange, 0 AS inprogresscountchange, 0 AS failedcountchange'),
('CREATE PROCEDURE tasks_$t_peekbyid @id int AS
SELECT * FROM $ts WHERE id = @id
UNION ALL
SELECT * FROM $ts_archive WHERE id = @id'),

-- Statistics and upkeep.
('CREATE PROCEDURE tasks_$t_getstatistics @instance_id int AS
SELECT taskstatus, COUNT(*) AS count FROM $ts WHERE instance_id = @instance_id GROUP BY taskstatus'),
('CREATE PROCEDURE tasks_$t_getrollup @instance_id int, @insertedafterdate datetime = NULL, @insertedbeforedate datetime = NULL AS
SELECT taskstatus, COUNT(*) AS count, logmessage FROM $ts
WHERE instance_id = @instance_id AND (@insertedafterdate IS NULL OR inserteddate > @insertedafterdate)
	AND (@insertedbeforedate IS NULL OR inserteddate < @insertedbeforedate)
GROUP BY taskstatus, logmessage'),
('CREATE PROCEDURE tasks_$t_getprocessingstatistics @instance_id int, @taskstatus int, @lastmodified datetime AS
SELECT modifieddate, id FROM $ts WHERE instance_id = @instance_id AND taskstatus = @taskstatus AND modifieddate > @lastmodified
UNION ALL
SELECT modifieddate, id FROM $ts_archive WHERE instance_id = @instance_id AND taskstatus = @taskstatus AND modifieddate > @lastmodified'),
('CREATE PROCEDURE tasks_$t_cleanup @instance_id int AS
UPDATE $ts SET taskstatus = 0, modifieddate = GETUTCDATE() WHERE instance_id = @instance_id AND taskstatus = 1'),
-- Deletes at most 100000 rows per call; the caller repeats while it gets 100000.
('CREATE PROCEDURE tasks_$t_removearchived @oldestalloweddate datetime AS
SET NOCOUNT ON
DELETE TOP (100000) FROM $ts_archive WHERE modifieddate < @oldestalloweddate
SELECT @@ROWCOUNT'),
('CREATE PROCEDURE tasks_$t_insertidentifiers @taskID int, @patientRecordAuthorityCode nvarchar(255),
	@patientIdentifier nvarchar(255), @encounterIdentifier nvarchar(255) AS
INSERT INTO $ts_identifiers (task_id, patientrecordauthoritycode, patientidentifier, encounteridentifier)
VALUES (@taskID, @patientRecordAuthorityCode, @patientIdentifier, @encounterIdentifier)')

DECLARE @sql nvarchar(max)
DECLARE objects CURSOR LOCAL FAST_FORWARD FOR
	SELECT REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(o.body, '$columns', t.columns), '$params', t.params),
		'$names', t.names), '$values', REPLACE(t.names, ', ', ', @')), '$deleted', REPLACE(t.names, ', ', ', deleted.')),
		'$xml', t.xmlvalues), '$t', t.name)
	FROM @types AS t CROSS JOIN @templates AS o
	ORDER BY t.name, o.seq
OPEN objects
FETCH NEXT FROM objects INTO @sql
WHILE @@FETCH_STATUS = 0
BEGIN
	EXEC (@sql)
	FETCH NEXT FROM objects INTO @sql
END
CLOSE objects
DEALLOCATE objects
