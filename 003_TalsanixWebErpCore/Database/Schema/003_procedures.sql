-- Talsanix ERP: stored procedures the code calls (SQL Server T-SQL).
-- Each is written from what its callers pass (names/types at the C# call sites) and read back (output @msg,
-- RETURN value, result columns). Applied batch by batch (split on GO lines) after 002_functions_views.sql.
--
-- Audit flow as the code reads it (DataImpl.GetBillState, ModuleImpl.6 GetAuditStepData):
--   steps:         p_systemdlltabflow / p_systembillflow            (typecode, stepcode, stepname, ...)
--   step routing:  p_systemdlltabflowtypestep / p_systembillflowtypestep (typecode, billtype, stepcode, nextstepcode, operuser, viewuser)
--   record state:  p_baseflowoper / wms_billflowoper (modid, keyvalue, billtype, stepcode, pstepcode = steps passed,
--                  operators, browsers, stepover); open audit messages in p_systemNotification
--   history:       p_baseflowstep / wms_billflowstep (flowSourceKey, stepCode, stepName, operDirection, operAdvice, ...)
--   master table:  <prefix>stepcode, <prefix>billtype, <prefix>stepover, <prefix>cancelFlag, <prefix>operatorid,
--                  <prefix>Operatedate, <prefix>affirmer, <prefix>AffirmDate, <prefix>StepOverName, <prefix>StepOverTime
--   (prefix = MenuPrefix of the module; stepcode 0 = not submitted).
-- Return values: 1 done; 0 refused (reason in @msg).

-- p_system_flowmodule: table, key field and column prefix of a base module (@modType=1) or bill type (2), found as
-- the code finds them (BaseModule: sqldt1/TableName, id field of p_systemformidtoidenttab; BillModule: MasterTable,
-- prefix = p_systemtables.column_prefix, id field = prefix + billdocument_id).
IF OBJECT_ID('p_system_flowmodule') IS NOT NULL DROP PROCEDURE p_system_flowmodule
GO
CREATE PROCEDURE p_system_flowmodule
    @modid VARCHAR(50),
    @modType INT,
    @table VARCHAR(100) OUTPUT,
    @idField VARCHAR(100) OUTPUT,
    @prefix VARCHAR(20) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    SET @table = NULL
    SET @idField = NULL
    SET @prefix = NULL
    IF @modType = 1
    BEGIN
        SELECT TOP 1 @table = ISNULL(NULLIF(sqldt1, ''), TableName), @idField = NULLIF(IdField, ''), @prefix = NULLIF(MenuPrefix, '')
        FROM p_systemdlltab WHERE DllCoid = @modid
        IF @idField IS NULL
            SELECT TOP 1 @idField = q.fieldname FROM p_systemformidtoidenttab q
            INNER JOIN p_systemcmptab c ON c.cmpid = q.id AND c.FormKey = @modid WHERE q.modulename = 'tab'
    END
    ELSE
        SELECT TOP 1 @table = MasterTable, @idField = NULLIF(IdField, ''), @prefix = NULLIF(MenuPrefix, '')
        FROM p_systembilltype WHERE typeCode = @modid
    IF @prefix IS NULL
        SELECT TOP 1 @prefix = column_prefix FROM p_systemtables WHERE table_name = @table
    SET @prefix = ISNULL(@prefix, '')
    IF @modType = 2 AND @idField IS NULL
        SET @idField = @prefix + 'billdocument_id'
END
GO

-- p_system_flowsetstate: writes the flow columns of one record's master row.
-- @action: 'A' submitted/moved to @stepCode, 'D' back to draft, 'F' finished, 'C' closed.
IF OBJECT_ID('p_system_flowsetstate') IS NOT NULL DROP PROCEDURE p_system_flowsetstate
GO
CREATE PROCEDURE p_system_flowsetstate
    @table VARCHAR(100),
    @idField VARCHAR(100),
    @prefix VARCHAR(20),
    @keyvalue VARCHAR(100),
    @action VARCHAR(1),
    @stepCode INT,
    @billtype INT,
    @operatorid INT,
    @operatorName NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @sql NVARCHAR(4000), @set NVARCHAR(2000)
    SET @set = '[' + @prefix + 'stepcode]=' + CAST(@stepCode AS VARCHAR(20))
             + ',[' + @prefix + 'billtype]=' + CAST(@billtype AS VARCHAR(20))
    IF @action = 'A'
        SET @set = @set + ',[' + @prefix + 'stepover]=0,[' + @prefix + 'operatorid]=' + CAST(@operatorid AS VARCHAR(20))
                 + ',[' + @prefix + 'Operatedate]=getdate()'
    IF @action = 'D'
        SET @set = @set + ',[' + @prefix + 'stepover]=0'
    IF @action = 'F' OR @action = 'C'
        SET @set = @set + ',[' + @prefix + 'stepover]=1,[' + @prefix + 'affirmer]=' + CAST(@operatorid AS VARCHAR(20))
                 + ',[' + @prefix + 'AffirmDate]=getdate(),[' + @prefix + 'StepOverName]=N''' + REPLACE(@operatorName, '''', '''''') + ''''
                 + ',[' + @prefix + 'StepOverTime]=getdate()'
    IF @action = 'C'
        SET @set = @set + ',[' + @prefix + 'cancelFlag]=1'
    SET @sql = 'update [' + @table + '] set ' + @set + ' where [' + @idField + ']=''' + REPLACE(@keyvalue, '''', '''''') + ''''
    EXEC (@sql)
END
GO

-- p_system_flownotify: audit messages of a record (p_systemNotification, read by DataImpl.GetAuditMsgTab):
-- closes the record's open messages and, when it waits on a step, opens one for each operator of that step.
IF OBJECT_ID('p_system_flownotify') IS NOT NULL DROP PROCEDURE p_system_flownotify
GO
CREATE PROCEDURE p_system_flownotify
    @typeCode VARCHAR(50),
    @keyvalue VARCHAR(100),
    @stepCode INT,
    @operators NVARCHAR(2000)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @list NVARCHAR(2000), @name NVARCHAR(100), @pos INT, @uid INT, @menuid INT, @title NVARCHAR(200), @stepName NVARCHAR(100)
    UPDATE p_systemNotification SET Status = 1 WHERE DLLCoid = @typeCode AND billdocument_id = @keyvalue AND ISNULL(Status, 0) = 0
    IF ISNULL(@stepCode, 0) <= 0 RETURN 0
    SELECT @menuid = MIN(MenuId) FROM p_formmenuconfigtab WHERE UrlParams = @typeCode
    SELECT TOP 1 @title = ToolsName FROM p_systemdlltab WHERE DllCoid = @typeCode
    IF @title IS NULL SELECT TOP 1 @title = typename FROM p_systembilltype WHERE typeCode = @typeCode
    SET @stepName = dbo.P_GetFlowNextName(@typeCode, @stepCode)
    SET @list = REPLACE(REPLACE(ISNULL(@operators, ''), ';', ','), ' ', '') + ','
    WHILE LEN(@list) > 0
    BEGIN
        SET @pos = CHARINDEX(',', @list)
        SET @name = LEFT(@list, @pos - 1)
        SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
        SET @uid = NULL
        IF @name <> '' SELECT TOP 1 @uid = EmployeeId FROM p_employeetab WHERE EmployeeName = @name AND ISNULL(Sign, 0) = 0
        IF @uid IS NOT NULL
            INSERT INTO p_systemNotification (UserId, LoginAccount, DLLCoid, ModuleName, menuid, billdocument_id, stepcode, Msg, Cnt, Cnt1, Status, TypeId, Created)
            SELECT @uid, LoginAccount, @typeCode, @title, @menuid, @keyvalue, @stepCode, N'待' + ISNULL(@stepName, N'审核'), 1, 1, 0, 1, getdate()
            FROM p_employeetab WHERE EmployeeId = @uid
    END
    RETURN 1
END
GO

-- p_system_flowcomfirm: records to be confirmed (知会, p_baseflowcomfirm / wms_billflowcomfirm, confirmed by DataImpl.ComfirmMsg):
-- one row for each employee named in @opers, on the step the record's flow row stands on.
IF OBJECT_ID('p_system_flowcomfirm') IS NOT NULL DROP PROCEDURE p_system_flowcomfirm
GO
CREATE PROCEDURE p_system_flowcomfirm
    @modType INT,
    @typeCode VARCHAR(50),
    @keyvalue VARCHAR(100),
    @opers NVARCHAR(2000)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @list NVARCHAR(2000), @name NVARCHAR(100), @pos INT, @uid INT, @stepCode INT
    IF @modType = 1
        SELECT @stepCode = stepcode FROM p_baseflowoper WHERE modid = @typeCode AND keyvalue = @keyvalue
    ELSE
        SELECT @stepCode = stepcode FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @keyvalue
    IF @stepCode IS NULL RETURN 0
    SET @list = REPLACE(REPLACE(ISNULL(@opers, ''), ';', ','), ' ', '') + ','
    WHILE LEN(@list) > 0
    BEGIN
        SET @pos = CHARINDEX(',', @list)
        SET @name = LEFT(@list, @pos - 1)
        SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
        SET @uid = NULL
        IF @name <> '' SELECT TOP 1 @uid = EmployeeId FROM p_employeetab WHERE EmployeeName = @name AND ISNULL(Sign, 0) = 0
        IF @uid IS NOT NULL AND @modType = 1
            INSERT INTO p_baseflowcomfirm (modid, keyvalue, stepcode, operatorid, comfirmFlag) VALUES (@typeCode, @keyvalue, @stepCode, @uid, 0)
        IF @uid IS NOT NULL AND @modType = 2
            INSERT INTO wms_billflowcomfirm (modid, keyvalue, stepcode, operatorid, comfirmFlag) VALUES (@typeCode, @keyvalue, @stepCode, @uid, 0)
    END
    RETURN 1
END
GO

-- p_system_flowapply: submit (@comfirmType=1) or withdraw (2) a record into/out of its audit flow.
IF OBJECT_ID('p_system_flowapply') IS NOT NULL DROP PROCEDURE p_system_flowapply
GO
CREATE PROCEDURE p_system_flowapply
    @modType INT,
    @typeCode VARCHAR(50),
    @billDocumentId VARCHAR(100),
    @comfirmType INT,
    @operatorid INT,
    @operatorName NVARCHAR(50),
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @table VARCHAR(100), @idField VARCHAR(100), @prefix VARCHAR(20), @sql NVARCHAR(2000)
    DECLARE @cur INT, @stepover INT, @billtype INT, @first INT, @cnt INT, @operators NVARCHAR(2000), @comfirm NVARCHAR(2000)
    SET @msg = ''
    EXEC p_system_flowmodule @typeCode, @modType, @table OUTPUT, @idField OUTPUT, @prefix OUTPUT
    IF @table IS NULL OR ISNULL(@idField, '') = ''
    BEGIN
        SET @msg = N'模块【' + ISNULL(@typeCode, '') + N'】未配置主表或主键'
        RETURN 0
    END
    SET @sql = N'select @cnt=count(1) from [' + @table + N'] where [' + @idField + N']=@id'
    EXEC sp_executesql @sql, N'@cnt int output, @id varchar(100)', @cnt = @cnt OUTPUT, @id = @billDocumentId
    IF ISNULL(@cnt, 0) = 0
    BEGIN
        SET @msg = N'未找到编号为【' + ISNULL(@billDocumentId, '') + N'】的数据'
        RETURN 0
    END
    IF @modType = 1
        SELECT @cur = stepcode, @stepover = stepover, @billtype = billtype FROM p_baseflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
    ELSE
        SELECT @cur = stepcode, @stepover = stepover, @billtype = billtype FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
    SET @billtype = ISNULL(@billtype, 0)

    IF @comfirmType = 2
    BEGIN
        IF ISNULL(@cur, 0) = 0
        BEGIN
            SET @msg = N'数据未提交，不能撤回'
            RETURN 0
        END
        IF ISNULL(@stepover, 0) = 1
        BEGIN
            SET @msg = N'数据已审核完成，不能撤回'
            RETURN 0
        END
        IF @modType = 1
        BEGIN
            IF EXISTS (SELECT 1 FROM p_baseflowstep WHERE modid = @typeCode AND flowSourceKey = @billDocumentId AND operDirection = 'F'
                       AND id > ISNULL((SELECT MAX(id) FROM p_baseflowstep WHERE modid = @typeCode AND flowSourceKey = @billDocumentId AND operDirection = 'P'), 0))
            BEGIN
                SET @msg = N'数据已开始审核，不能撤回'
                RETURN 0
            END
            DELETE FROM p_baseflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
            INSERT INTO p_baseflowstep (flowSourceKey, modid, billtype, stepCode, stepName, happenTime, applyTime, operTime, operatorId, operatorName, operAdvice, operDirection, autoStep)
            VALUES (@billDocumentId, @typeCode, @billtype, @cur, N'撤回', getdate(), getdate(), getdate(), @operatorid, @operatorName, N'撤回', 'Q', 0)
        END
        ELSE
        BEGIN
            IF EXISTS (SELECT 1 FROM wms_billflowstep WHERE modid = @typeCode AND flowSourceKey = @billDocumentId AND operDirection = 'F'
                       AND id > ISNULL((SELECT MAX(id) FROM wms_billflowstep WHERE modid = @typeCode AND flowSourceKey = @billDocumentId AND operDirection = 'P'), 0))
            BEGIN
                SET @msg = N'单据已开始审核，不能撤回'
                RETURN 0
            END
            DELETE FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
            INSERT INTO wms_billflowstep (flowSourceKey, modid, billtype, stepCode, stepName, happenTime, applyTime, operTime, operatorId, operatorName, operAdvice, operDirection, autoStep)
            VALUES (@billDocumentId, @typeCode, @billtype, @cur, N'撤回', getdate(), getdate(), getdate(), @operatorid, @operatorName, N'撤回', 'Q', 0)
        END
        EXEC p_system_flowsetstate @table, @idField, @prefix, @billDocumentId, 'D', 0, @billtype, @operatorid, @operatorName
        EXEC p_system_flownotify @typeCode, @billDocumentId, 0, ''
        RETURN 1
    END

    IF ISNULL(@stepover, 0) = 1
    BEGIN
        SET @msg = N'数据已审核完成，不能再提交'
        RETURN 0
    END
    IF ISNULL(@cur, 0) > 0
    BEGIN
        SET @msg = N'数据已提交，正在审核中'
        RETURN 0
    END
    IF @modType = 1
        SELECT @first = MIN(stepcode) FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > 0
    ELSE
        SELECT @first = MIN(stepcode) FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > 0
    IF @first IS NULL
    BEGIN
        SET @msg = N'模块【' + @typeCode + N'】未配置审核流程'
        RETURN 0
    END
    IF @modType = 1
    BEGIN
        DELETE FROM p_baseflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
        INSERT INTO p_baseflowoper (modid, keyvalue, billtype, stepcode, pstepcode, stepover, operators, browsers, operatorid, operatedate)
        SELECT TOP 1 @typeCode, @billDocumentId, @billtype, @first, '', 0, operuser, viewuser, @operatorid, getdate()
        FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @first
        INSERT INTO p_baseflowstep (flowSourceKey, modid, billtype, stepCode, stepName, happenTime, applyTime, operTime, operatorId, operatorName, operAdvice, operDirection, autoStep)
        VALUES (@billDocumentId, @typeCode, @billtype, 0, N'提交', getdate(), getdate(), getdate(), @operatorid, @operatorName, N'提交', 'P', 0)
    END
    ELSE
    BEGIN
        DELETE FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
        INSERT INTO wms_billflowoper (modid, keyvalue, billtype, stepcode, pstepcode, stepover, operators, browsers, operatorid, operatedate)
        SELECT TOP 1 @typeCode, @billDocumentId, @billtype, @first, '', 0, operuser, viewuser, @operatorid, getdate()
        FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @first
        INSERT INTO wms_billflowstep (flowSourceKey, modid, billtype, stepCode, stepName, happenTime, applyTime, operTime, operatorId, operatorName, operAdvice, operDirection, autoStep)
        VALUES (@billDocumentId, @typeCode, @billtype, 0, N'提交', getdate(), getdate(), getdate(), @operatorid, @operatorName, N'提交', 'P', 0)
    END
    EXEC p_system_flowsetstate @table, @idField, @prefix, @billDocumentId, 'A', @first, @billtype, @operatorid, @operatorName
    IF @modType = 1
        SELECT TOP 1 @operators = operuser, @comfirm = comfirmOper FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @first
    ELSE
        SELECT TOP 1 @operators = operuser, @comfirm = comfirmOper FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @first
    EXEC p_system_flownotify @typeCode, @billDocumentId, @first, @operators
    EXEC p_system_flowcomfirm @modType, @typeCode, @billDocumentId, @comfirm
    RETURN 1
END
GO

-- p_system_flowaudit: one audit action on the current step of a record.
-- @Direction: F pass (to nextstepcode, or finished after the last step), R not passed / back (to @backStepCode,
-- else the previous step, else back to the submitter), Q back to the submitter, C close (finished, cancelled).
IF OBJECT_ID('p_system_flowaudit') IS NOT NULL DROP PROCEDURE p_system_flowaudit
GO
CREATE PROCEDURE p_system_flowaudit
    @modType INT,
    @typeCode VARCHAR(50),
    @stepCode INT,
    @billDocumentId VARCHAR(100),
    @operatorid INT,
    @operatorName NVARCHAR(50),
    @auditAdvice NVARCHAR(2000),
    @Direction VARCHAR(1),
    @backStepCode INT,
    @auditSignature VARCHAR(MAX),
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @table VARCHAR(100), @idField VARCHAR(100), @prefix VARCHAR(20)
    DECLARE @cur INT, @stepover INT, @billtype INT, @operators NVARCHAR(2000), @next INT, @stepName NVARCHAR(100), @action VARCHAR(1)
    DECLARE @passed VARCHAR(1000), @s INT, @comfirm NVARCHAR(2000)
    SET @msg = ''
    SET @Direction = UPPER(ISNULL(@Direction, 'F'))
    EXEC p_system_flowmodule @typeCode, @modType, @table OUTPUT, @idField OUTPUT, @prefix OUTPUT
    IF @table IS NULL OR ISNULL(@idField, '') = ''
    BEGIN
        SET @msg = N'模块【' + ISNULL(@typeCode, '') + N'】未配置主表或主键'
        RETURN 0
    END
    IF @modType = 1
        SELECT @cur = stepcode, @stepover = stepover, @billtype = billtype, @operators = operators FROM p_baseflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
    ELSE
        SELECT @cur = stepcode, @stepover = stepover, @billtype = billtype, @operators = operators FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
    SET @billtype = ISNULL(@billtype, 0)
    IF ISNULL(@cur, 0) = 0
    BEGIN
        SET @msg = N'数据未提交审核'
        RETURN 0
    END
    IF ISNULL(@stepover, 0) = 1
    BEGIN
        SET @msg = N'数据已审核完成'
        RETURN 0
    END
    IF @stepCode IS NOT NULL AND @stepCode > 0 AND @stepCode <> @cur
    BEGIN
        SET @msg = N'数据的审核步骤已改变，请刷新后再操作'
        RETURN 0
    END
    IF ISNULL(@operators, '') <> '' AND @operatorName <> N'管理员'
       AND CHARINDEX(',' + @operatorName + ',', ',' + REPLACE(REPLACE(@operators, ';', ','), ' ', '') + ',') = 0
    BEGIN
        SET @msg = N'【' + @operatorName + N'】不是当前步骤的审核人'
        RETURN 0
    END
    IF @modType = 1
        SELECT TOP 1 @stepName = stepname FROM p_systemdlltabflow WHERE typecode = @typeCode AND stepcode = @cur
    ELSE
        SELECT TOP 1 @stepName = stepname FROM p_systembillflow WHERE typecode = @typeCode AND stepcode = @cur

    IF @Direction = 'F'
    BEGIN
        IF @modType = 1
            SELECT TOP 1 @next = nextstepcode FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @cur
        ELSE
            SELECT TOP 1 @next = nextstepcode FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @cur
        IF ISNULL(@next, 0) <= 0
        BEGIN
            IF @modType = 1
                SELECT @next = MIN(stepcode) FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > @cur
            ELSE
                SELECT @next = MIN(stepcode) FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > @cur
        END
        SET @action = CASE WHEN ISNULL(@next, 0) <= 0 OR @next >= 999 THEN 'F' ELSE 'A' END
        IF @action = 'F' SET @next = @cur
    END
    ELSE IF @Direction = 'R'
    BEGIN
        SET @next = NULL
        IF ISNULL(@backStepCode, -1) > 0 AND @backStepCode < @cur
        BEGIN
            IF @modType = 1
                SELECT @next = stepcode FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @backStepCode
            ELSE
                SELECT @next = stepcode FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @backStepCode
        END
        IF @next IS NULL
        BEGIN
            IF @modType = 1
                SELECT @next = MAX(stepcode) FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > 0 AND stepcode < @cur
            ELSE
                SELECT @next = MAX(stepcode) FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > 0 AND stepcode < @cur
        END
        SET @action = CASE WHEN ISNULL(@next, 0) <= 0 THEN 'D' ELSE 'A' END
        SET @next = ISNULL(@next, 0)
    END
    ELSE IF @Direction = 'Q'
    BEGIN
        SET @next = 0
        SET @action = 'D'
    END
    ELSE IF @Direction = 'C'
    BEGIN
        SET @next = @cur
        SET @action = 'C'
    END
    ELSE
    BEGIN
        SET @msg = N'不支持的审核操作【' + @Direction + N'】'
        RETURN 0
    END

    -- steps passed (pstepcode, the flow chart's "oversteps"): the flow's steps before the one the record now waits on
    SET @passed = ''
    SET @s = 0
    WHILE 1 = 1
    BEGIN
        IF @modType = 1
            SELECT @s = MIN(stepcode) FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > @s
        ELSE
            SELECT @s = MIN(stepcode) FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode > @s
        IF @s IS NULL OR (@action = 'A' AND @s >= @next) OR (@action = 'C' AND @s >= @cur) BREAK
        SET @passed = CASE WHEN @passed = '' THEN '' ELSE @passed + ',' END + CAST(@s AS VARCHAR(20))
    END
    IF @modType = 1
        UPDATE p_baseflowoper SET pstepcode = @passed WHERE modid = @typeCode AND keyvalue = @billDocumentId
    ELSE
        UPDATE wms_billflowoper SET pstepcode = @passed WHERE modid = @typeCode AND keyvalue = @billDocumentId

    IF @action = 'A'
    BEGIN
        IF @modType = 1
            UPDATE p_baseflowoper SET stepcode = @next, operatorid = @operatorid, operatedate = getdate(),
                operators = (SELECT TOP 1 operuser FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @next),
                browsers = (SELECT TOP 1 viewuser FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @next)
            WHERE modid = @typeCode AND keyvalue = @billDocumentId
        ELSE
            UPDATE wms_billflowoper SET stepcode = @next, operatorid = @operatorid, operatedate = getdate(),
                operators = (SELECT TOP 1 operuser FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @next),
                browsers = (SELECT TOP 1 viewuser FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @next)
            WHERE modid = @typeCode AND keyvalue = @billDocumentId
    END
    ELSE IF @action = 'D'
    BEGIN
        IF @modType = 1
            DELETE FROM p_baseflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
        ELSE
            DELETE FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billDocumentId
    END
    ELSE
    BEGIN
        IF @modType = 1
            UPDATE p_baseflowoper SET stepover = 1, operatorid = @operatorid, operatedate = getdate() WHERE modid = @typeCode AND keyvalue = @billDocumentId
        ELSE
            UPDATE wms_billflowoper SET stepover = 1, operatorid = @operatorid, operatedate = getdate() WHERE modid = @typeCode AND keyvalue = @billDocumentId
    END

    IF @modType = 1
        INSERT INTO p_baseflowstep (flowSourceKey, modid, billtype, stepCode, stepName, happenTime, applyTime, operTime, operatorId, operatorName, operAdvice, operDirection, autoStep, operSignature)
        VALUES (@billDocumentId, @typeCode, @billtype, @cur, @stepName, getdate(), getdate(), getdate(), @operatorid, @operatorName, @auditAdvice, @Direction, 0, @auditSignature)
    ELSE
        INSERT INTO wms_billflowstep (flowSourceKey, modid, billtype, stepCode, stepName, happenTime, applyTime, operTime, operatorId, operatorName, operAdvice, operDirection, autoStep, operSignature)
        VALUES (@billDocumentId, @typeCode, @billtype, @cur, @stepName, getdate(), getdate(), getdate(), @operatorid, @operatorName, @auditAdvice, @Direction, 0, @auditSignature)

    EXEC p_system_flowsetstate @table, @idField, @prefix, @billDocumentId, @action, @next, @billtype, @operatorid, @operatorName
    SET @operators = NULL
    IF @action = 'A' AND @modType = 1
        SELECT TOP 1 @operators = operuser, @comfirm = comfirmOper FROM p_systemdlltabflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @next
    IF @action = 'A' AND @modType = 2
        SELECT TOP 1 @operators = operuser, @comfirm = comfirmOper FROM p_systembillflowtypestep WHERE typecode = @typeCode AND ISNULL(billtype, 0) = @billtype AND stepcode = @next
    IF @action <> 'A' SET @next = 0
    EXEC p_system_flownotify @typeCode, @billDocumentId, @next, @operators
    EXEC p_system_flowcomfirm @modType, @typeCode, @billDocumentId, @comfirm
    RETURN 1
END
GO

-- p_baseApply: DataImpl.BaseApply (submit 1 / withdraw 2 of a base-module record).
IF OBJECT_ID('p_baseApply') IS NOT NULL DROP PROCEDURE p_baseApply
GO
CREATE PROCEDURE p_baseApply
    @typeCode VARCHAR(20),
    @billDocumentId VARCHAR(100),
    @comfirmType INT,
    @Operatorid INT,
    @operatorname NVARCHAR(50),
    @msg NVARCHAR(2000) OUTPUT,
    @comfirmflag INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT, @own INT
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC @r = p_system_flowapply 1, @typeCode, @billDocumentId, @comfirmType, @Operatorid, @operatorname, @msg OUTPUT
        IF @own = 1 BEGIN IF @r = 1 COMMIT ELSE ROLLBACK END
        RETURN @r
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_BaseAudit: DataImpl.BaseAudit (audit of a base-module record).
IF OBJECT_ID('p_BaseAudit') IS NOT NULL DROP PROCEDURE p_BaseAudit
GO
CREATE PROCEDURE p_BaseAudit
    @typeCode VARCHAR(10),
    @stepCode INT,
    @billDocumentId VARCHAR(100),
    @operatorid INT,
    @operatorName NVARCHAR(50),
    @auditAdvice NVARCHAR(2000),
    @Direction VARCHAR(1),
    @backStepCode INT = -1,
    @hint_opers NVARCHAR(2000) = '',
    @comfirm_opers NVARCHAR(2000) = '',
    @confirmflag INT = 0,
    @auditSignature VARCHAR(MAX) = NULL,
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT, @own INT
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC @r = p_system_flowaudit 1, @typeCode, @stepCode, @billDocumentId, @operatorid, @operatorName, @auditAdvice, @Direction, @backStepCode, @auditSignature, @msg OUTPUT
        IF @r = 1 EXEC p_system_flowcomfirm 1, @typeCode, @billDocumentId, @comfirm_opers
        IF @own = 1 BEGIN IF @r = 1 COMMIT ELSE ROLLBACK END
        RETURN @r
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_BaseAuditBack: DataImpl.BaseAudit with isBack (forced return to the previous step).
IF OBJECT_ID('p_BaseAuditBack') IS NOT NULL DROP PROCEDURE p_BaseAuditBack
GO
CREATE PROCEDURE p_BaseAuditBack
    @typeCode VARCHAR(10),
    @stepCode INT,
    @billDocumentId VARCHAR(100),
    @operatorid INT,
    @operatorName NVARCHAR(50),
    @auditAdvice NVARCHAR(2000),
    @Direction VARCHAR(1),
    @confirmflag INT = 0,
    @auditSignature VARCHAR(MAX) = NULL,
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT, @own INT
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC @r = p_system_flowaudit 1, @typeCode, @stepCode, @billDocumentId, @operatorid, @operatorName, @auditAdvice, 'R', -1, @auditSignature, @msg OUTPUT
        IF @own = 1 BEGIN IF @r = 1 COMMIT ELSE ROLLBACK END
        RETURN @r
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_billApply: DataImpl.BillApply (submit 1 / withdraw 2 of a bill).
IF OBJECT_ID('p_billApply') IS NOT NULL DROP PROCEDURE p_billApply
GO
CREATE PROCEDURE p_billApply
    @typeCode VARCHAR(10),
    @billDocumentId VARCHAR(100),
    @operatorId INT,
    @operatorName NVARCHAR(50),
    @comfirmType VARCHAR(10),
    @msg NVARCHAR(2000) OUTPUT,
    @confirmflag INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT, @type INT, @own INT
    SET @type = CASE WHEN @comfirmType = '2' THEN 2 ELSE 1 END
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC @r = p_system_flowapply 2, @typeCode, @billDocumentId, @type, @operatorId, @operatorName, @msg OUTPUT
        IF @own = 1 BEGIN IF @r = 1 COMMIT ELSE ROLLBACK END
        RETURN @r
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_BillAudit: DataImpl.AuditBill (audit of a bill).
IF OBJECT_ID('p_BillAudit') IS NOT NULL DROP PROCEDURE p_BillAudit
GO
CREATE PROCEDURE p_BillAudit
    @typeCode VARCHAR(10),
    @stepCode INT,
    @billDocumentId VARCHAR(100),
    @operatorid INT,
    @operatorName NVARCHAR(50),
    @auditAdvice NVARCHAR(2000),
    @Direction VARCHAR(1),
    @backStepCode INT = -1,
    @hint_opers NVARCHAR(2000) = '',
    @comfirm_opers NVARCHAR(2000) = '',
    @confirmflag INT = 0,
    @auditSignature VARCHAR(MAX) = NULL,
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT, @own INT
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC @r = p_system_flowaudit 2, @typeCode, @stepCode, @billDocumentId, @operatorid, @operatorName, @auditAdvice, @Direction, @backStepCode, @auditSignature, @msg OUTPUT
        IF @r = 1 EXEC p_system_flowcomfirm 2, @typeCode, @billDocumentId, @comfirm_opers
        IF @own = 1 BEGIN IF @r = 1 COMMIT ELSE ROLLBACK END
        RETURN @r
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_BillAuditBack: DataImpl.AuditBill with IsBack (forced return of a bill to the previous step).
IF OBJECT_ID('p_BillAuditBack') IS NOT NULL DROP PROCEDURE p_BillAuditBack
GO
CREATE PROCEDURE p_BillAuditBack
    @typeCode VARCHAR(10),
    @stepCode INT,
    @billDocumentId VARCHAR(100),
    @operatorid INT,
    @operatorName NVARCHAR(50),
    @auditAdvice NVARCHAR(2000),
    @Direction VARCHAR(1),
    @confirmflag INT = 0,
    @auditSignature VARCHAR(MAX) = NULL,
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT, @own INT
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC @r = p_system_flowaudit 2, @typeCode, @stepCode, @billDocumentId, @operatorid, @operatorName, @auditAdvice, 'R', -1, @auditSignature, @msg OUTPUT
        IF @own = 1 BEGIN IF @r = 1 COMMIT ELSE ROLLBACK END
        RETURN @r
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_system_getBackStepCode: steps a record can be sent back to (DataImpl.GetBackStepCodes: keyid, stepname).
IF OBJECT_ID('p_system_getBackStepCode') IS NOT NULL DROP PROCEDURE p_system_getBackStepCode
GO
CREATE PROCEDURE p_system_getBackStepCode
    @modid VARCHAR(50),
    @modType INT,
    @keyvalue VARCHAR(100),
    @stepcode VARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @billtype INT, @cur INT
    SET @cur = CASE WHEN ISNUMERIC(@stepcode) = 1 THEN CAST(@stepcode AS INT) ELSE 0 END
    IF @modType = 1
    BEGIN
        SELECT @billtype = billtype FROM p_baseflowoper WHERE modid = @modid AND keyvalue = @keyvalue
        SELECT t.stepcode AS keyid, ISNULL(f.stepname, t.stepname) AS stepname
        FROM p_systemdlltabflowtypestep t
        LEFT JOIN p_systemdlltabflow f ON f.typecode = t.typecode AND f.stepcode = t.stepcode
        WHERE t.typecode = @modid AND ISNULL(t.billtype, 0) = ISNULL(@billtype, 0) AND t.stepcode > 0 AND t.stepcode < @cur
        ORDER BY t.stepcode
    END
    ELSE
    BEGIN
        SELECT @billtype = billtype FROM wms_billflowoper WHERE modid = @modid AND keyvalue = @keyvalue
        SELECT t.stepcode AS keyid, ISNULL(f.stepname, t.stepname) AS stepname
        FROM p_systembillflowtypestep t
        LEFT JOIN p_systembillflow f ON f.typecode = t.typecode AND f.stepcode = t.stepcode
        WHERE t.typecode = @modid AND ISNULL(t.billtype, 0) = ISNULL(@billtype, 0) AND t.stepcode > 0 AND t.stepcode < @cur
        ORDER BY t.stepcode
    END
END
GO

-- p_BaseSave: DataImpl.BaseDataSave. Runs the insert/update/delete script ModuleImpl built for a base module
-- (@SaveType 1 add, 2 update, 3 delete); the script's own "select fk,bn,k,v,Id" rows come back as result sets.
-- A record that is in an audit flow or finished cannot be changed outside the audit (@comfirmFlag 3).
IF OBJECT_ID('p_BaseSave') IS NOT NULL DROP PROCEDURE p_BaseSave
GO
CREATE PROCEDURE p_BaseSave
    @BaseSql NVARCHAR(MAX),
    @SaveType INT,
    @modid VARCHAR(20),
    @TableName VARCHAR(50),
    @KeyField VARCHAR(50),
    @KeyValue VARCHAR(50),
    @operatorid INT,
    @operatorname NVARCHAR(50),
    @msg NVARCHAR(2000) OUTPUT,
    @comfirmFlag INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @own INT
    SET @msg = ''
    IF @SaveType IN (2, 3) AND ISNULL(@comfirmFlag, 0) <> 3 AND ISNULL(@KeyValue, '') <> ''
       AND EXISTS (SELECT 1 FROM p_baseflowoper WHERE modid = @modid AND keyvalue = @KeyValue AND (ISNULL(stepcode, 0) > 0 OR stepover = 1)
           AND NOT (@SaveType = 2 AND ISNULL(stepover, 0) = 0
           AND CHARINDEX(',' + ISNULL(@operatorname, '') + ',', ',' + REPLACE(REPLACE(ISNULL(operators, ''), ';', ','), ' ', '') + ',') > 0))
    BEGIN
        SET @msg = CASE WHEN @SaveType = 3 THEN N'数据已提交审核，不能删除' ELSE N'数据已提交审核，不能修改' END
        RETURN 0
    END
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC (@BaseSql)
        IF @SaveType = 3 AND ISNULL(@KeyValue, '') <> ''
        BEGIN
            DELETE FROM p_baseflowoper WHERE modid = @modid AND keyvalue = @KeyValue
        END
        IF @own = 1 COMMIT
        RETURN 1
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN 0
    END CATCH
END
GO

-- p_BaseSave70: the same for modules of the new version (module.NewVer).
IF OBJECT_ID('p_BaseSave70') IS NOT NULL DROP PROCEDURE p_BaseSave70
GO
CREATE PROCEDURE p_BaseSave70
    @BaseSql NVARCHAR(MAX),
    @SaveType INT,
    @modid VARCHAR(20),
    @TableName VARCHAR(50),
    @KeyField VARCHAR(50),
    @KeyValue VARCHAR(50),
    @operatorid INT,
    @operatorname NVARCHAR(50),
    @msg NVARCHAR(2000) OUTPUT,
    @comfirmFlag INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT
    EXEC @r = p_BaseSave @BaseSql, @SaveType, @modid, @TableName, @KeyField, @KeyValue, @operatorid, @operatorname, @msg OUTPUT, @comfirmFlag
    RETURN @r
END
GO

-- P_BillSavePr70: ModuleImpl.BillDataSave. Runs the bill's master script (@Sql) and moves the detail rows the code
-- wrote into <DetailTable>_temp (sysstr=@tmpstr) into <DetailTable>, replacing the bill's old detail rows.
-- Returns 0 on success, -1 on failure (@msg).
IF OBJECT_ID('P_BillSavePr70') IS NOT NULL DROP PROCEDURE P_BillSavePr70
GO
CREATE PROCEDURE P_BillSavePr70
    @Sql NVARCHAR(MAX),
    @billdocument_id VARCHAR(500),
    @tmpstr VARCHAR(5000),
    @Operatorid INT,
    @Fbilltagid INT,
    @operateway VARCHAR(100),
    @msg NVARCHAR(2000) OUTPUT,
    @auditFlag INT = 0,
    @comfirmFlag INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @typeCode VARCHAR(50), @detailTable VARCHAR(100), @detailPrefix VARCHAR(20), @tmp VARCHAR(120)
    DECLARE @cols NVARCHAR(4000), @name VARCHAR(128), @colid INT, @maxcol INT, @cmd NVARCHAR(MAX), @own INT, @operName NVARCHAR(50)
    SET @msg = ''
    SELECT TOP 1 @typeCode = typeCode, @detailTable = DetailTable, @detailPrefix = NULLIF(detailprefix, '')
    FROM p_systembilltype WHERE billSeq = @operateway OR typeCode = @operateway
    IF @detailPrefix IS NULL
        SELECT TOP 1 @detailPrefix = column_prefix FROM p_systemtables WHERE table_name = @detailTable
    SET @detailPrefix = ISNULL(@detailPrefix, '')
    IF @typeCode IS NULL
    BEGIN
        SET @msg = N'未找到单据类型【' + ISNULL(@operateway, '') + N'】'
        RETURN -1
    END
    -- 审核时 (@auditFlag) 的保存: 单据未审核完成, 且操作员是当前步骤的审核人 (同 p_system_flowaudit)
    SELECT @operName = EmployeeName FROM p_employeetab WHERE EmployeeId = @Operatorid
    IF @Fbilltagid = 2
       AND EXISTS (SELECT 1 FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billdocument_id AND (ISNULL(stepcode, 0) > 0 OR stepover = 1)
           AND (ISNULL(@auditFlag, 0) = 0 OR stepover = 1 OR (ISNULL(operators, '') <> '' AND ISNULL(@operName, '') <> N'管理员'
           AND CHARINDEX(',' + ISNULL(@operName, '') + ',', ',' + REPLACE(REPLACE(operators, ';', ','), ' ', '') + ',') = 0)))
    BEGIN
        SET @msg = N'单据已提交审核，不能修改'
        IF ISNULL(@auditFlag, 0) <> 0
            SELECT @msg = CASE WHEN stepover = 1 THEN N'数据已审核完成' ELSE N'【' + ISNULL(@operName, '') + N'】不是当前步骤的审核人' END
            FROM wms_billflowoper WHERE modid = @typeCode AND keyvalue = @billdocument_id
        RETURN -1
    END
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    BEGIN TRY
        IF @own = 1 BEGIN TRAN
        EXEC (@Sql)
        SET @tmp = @detailTable + '_temp'
        IF ISNULL(@detailTable, '') <> '' AND OBJECT_ID(@tmp) IS NOT NULL
           AND EXISTS (SELECT 1 FROM syscolumns WHERE id = OBJECT_ID(@tmp) AND name = 'sysstr')
        BEGIN
            SET @cols = ''
            SET @colid = 1
            SELECT @maxcol = MAX(colid) FROM syscolumns WHERE id = OBJECT_ID(@detailTable)
            WHILE @colid <= ISNULL(@maxcol, 0)
            BEGIN
                SET @name = NULL
                SELECT @name = name FROM syscolumns WHERE id = OBJECT_ID(@detailTable) AND colid = @colid
                IF COLUMNPROPERTY(OBJECT_ID(@detailTable), @name, 'IsIdentity') = 1 SET @name = NULL
                IF @name IS NOT NULL AND EXISTS (SELECT 1 FROM syscolumns WHERE id = OBJECT_ID(@tmp) AND name = @name)
                    SET @cols = @cols + CASE WHEN @cols = '' THEN '' ELSE ',' END + '[' + @name + ']'
                SET @colid = @colid + 1
            END
            IF EXISTS (SELECT 1 FROM syscolumns WHERE id = OBJECT_ID(@tmp) AND name = 'sysstr')
            BEGIN
                SET @cmd = 'delete from [' + @detailTable + '] where [' + @detailPrefix + 'billdocument_id]=''' + REPLACE(@billdocument_id, '''', '''''') + ''''
                EXEC (@cmd)
                SET @cmd = 'insert into [' + @detailTable + '] (' + @cols + ') select ' + @cols + ' from [' + @tmp + '] where sysstr=''' + REPLACE(@tmpstr, '''', '''''') + ''''
                IF @cols <> '' EXEC (@cmd)
                SET @cmd = 'delete from [' + @tmp + '] where sysstr=''' + REPLACE(@tmpstr, '''', '''''') + ''''
                EXEC (@cmd)
            END
        END
        IF @own = 1 COMMIT
        RETURN 0
    END TRY
    BEGIN CATCH
        IF @own = 1 AND @@TRANCOUNT > 0 ROLLBACK
        SET @msg = ERROR_MESSAGE()
        RETURN -1
    END CATCH
END
GO

-- P_BillSavePr_3: the older name ModuleImpl falls back to.
IF OBJECT_ID('P_BillSavePr_3') IS NOT NULL DROP PROCEDURE P_BillSavePr_3
GO
CREATE PROCEDURE P_BillSavePr_3
    @Sql NVARCHAR(MAX),
    @billdocument_id VARCHAR(500),
    @tmpstr VARCHAR(5000),
    @Operatorid INT,
    @Fbilltagid INT,
    @operateway VARCHAR(100),
    @msg NVARCHAR(2000) OUTPUT,
    @auditFlag INT = 0,
    @comfirmFlag INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @r INT
    EXEC @r = P_BillSavePr70 @Sql, @billdocument_id, @tmpstr, @Operatorid, @Fbilltagid, @operateway, @msg OUTPUT, @auditFlag, @comfirmFlag
    RETURN @r
END
GO

-- P_create_billdocumentPr: next bill number of a numbering code (ModuleImpl.GetNewBillNo reads the first column):
-- <BillNoPrefix or code><yyyyMMdd><counter of the day, BillNoLength digits>; counters in p_systembillnotab.
IF OBJECT_ID('P_create_billdocumentPr') IS NOT NULL DROP PROCEDURE P_create_billdocumentPr
GO
CREATE PROCEDURE P_create_billdocumentPr
    @billSeq VARCHAR(100),
    @billno VARCHAR(100) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @prefix VARCHAR(50), @len INT, @day VARCHAR(8), @no INT, @own INT
    SELECT TOP 1 @prefix = ISNULL(BillNoPrefix, @billSeq), @len = ISNULL(BillNoLength, 4)
    FROM p_systembilltype WHERE billSeq = @billSeq OR typeCode = @billSeq
    SET @prefix = ISNULL(@prefix, ISNULL(@billSeq, ''))
    SET @len = CASE WHEN ISNULL(@len, 0) <= 0 THEN 4 ELSE @len END
    SET @day = CONVERT(VARCHAR(8), getdate(), 112)
    SET @own = CASE WHEN @@TRANCOUNT = 0 THEN 1 ELSE 0 END
    IF @own = 1 BEGIN TRAN
    IF EXISTS (SELECT 1 FROM p_systembillnotab WHERE billSeq = @billSeq AND billDate = @day)
        UPDATE p_systembillnotab SET curNo = curNo + 1 WHERE billSeq = @billSeq AND billDate = @day
    ELSE
        INSERT INTO p_systembillnotab (billSeq, billDate, curNo) VALUES (@billSeq, @day, 1)
    SELECT @no = curNo FROM p_systembillnotab WHERE billSeq = @billSeq AND billDate = @day
    IF @own = 1 COMMIT
    SET @billno = @prefix + @day + RIGHT(REPLICATE('0', @len) + CAST(@no AS VARCHAR(20)), @len)
    SELECT @billno AS billno
END
GO

-- p_SystemAttachOperation: may this user upload (1), download (2), delete (3) or preview (4) an attachment of
-- species @fileSpecisNo? Lists of allowed names in bmp_productspeciestab (empty list = everyone); a file's creator
-- may always delete it. Returns 1 allowed, 0 refused (@msg).
IF OBJECT_ID('p_SystemAttachOperation') IS NOT NULL DROP PROCEDURE p_SystemAttachOperation
GO
CREATE PROCEDURE p_SystemAttachOperation
    @opertype INT,
    @fileSpecisNo VARCHAR(200),
    @fileid INT,
    @filename NVARCHAR(500),
    @filesize INT,
    @operatorid INT,
    @operatorname NVARCHAR(50),
    @msg NVARCHAR(2000) OUTPUT,
    @dllcoid VARCHAR(50) = '',
    @idValue VARCHAR(100) = '',
    @comfirmflag VARCHAR(10) = '0'
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @opers NVARCHAR(2000), @what NVARCHAR(20)
    SET @msg = ''
    IF @operatorname = N'管理员' RETURN 1
    IF @opertype = 3 AND ISNULL(@fileid, 0) > 0 AND EXISTS (SELECT 1 FROM p_fm_filetab WHERE fileId = @fileid AND creator = @operatorid)
        RETURN 1
    SELECT TOP 1 @opers = CASE @opertype WHEN 1 THEN uploadOper WHEN 2 THEN downloadOper WHEN 3 THEN deleteOper ELSE previewOper END
    FROM bmp_productspeciestab WHERE SpeciesNo = @fileSpecisNo
    SET @opers = REPLACE(ISNULL(@opers, ''), ' ', '')
    IF @opers = '' OR CHARINDEX(',' + @operatorname + ',', ',' + @opers + ',') > 0
        RETURN 1
    SET @what = CASE @opertype WHEN 1 THEN N'上传' WHEN 2 THEN N'下载' WHEN 3 THEN N'删除' ELSE N'预览' END
    SET @msg = N'您没有' + @what + N'该类附件的权限'
    RETURN 0
END
GO

-- p_GetAttcName: name to store an uploaded file under (ModuleImpl.GetAttcFileName reads column n):
-- the given name, or name(k).ext when the record already holds a file of that name.
IF OBJECT_ID('p_GetAttcName') IS NOT NULL DROP PROCEDURE p_GetAttcName
GO
CREATE PROCEDURE p_GetAttcName
    @moduleId VARCHAR(50),
    @idValue VARCHAR(100),
    @fileName NVARCHAR(500),
    @userId INT,
    @msg NVARCHAR(2000) = '' OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @n NVARCHAR(500), @base NVARCHAR(500), @ext NVARCHAR(50), @k INT, @dot INT
    SET @n = @fileName
    SET @dot = CHARINDEX('.', REVERSE(@fileName))
    SET @base = CASE WHEN @dot > 0 THEN LEFT(@fileName, LEN(@fileName) - @dot) ELSE @fileName END
    SET @ext = CASE WHEN @dot > 0 THEN RIGHT(@fileName, @dot) ELSE '' END
    SET @k = 1
    WHILE EXISTS (SELECT 1 FROM p_fm_filetab f INNER JOIN p_fm_directorytab d ON d.dirId = f.ParentId
                  WHERE f.dllcoid = @moduleId AND d.PID = @idValue AND ISNULL(f.vname, f.sName) = @n) AND @k < 1000
    BEGIN
        SET @n = @base + '(' + CAST(@k AS VARCHAR(10)) + ')' + @ext
        SET @k = @k + 1
    END
    SELECT @n AS n
    RETURN 1
END
GO

-- p_selectUser: the user picker of module "-99" (ModuleImpl.2): employees in use, of one department species if given.
IF OBJECT_ID('p_selectUser') IS NOT NULL DROP PROCEDURE p_selectUser
GO
CREATE PROCEDURE p_selectUser
    @userId INT,
    @speciesNo VARCHAR(200) = '',
    @msg NVARCHAR(2000) = '' OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    SELECT e.EmployeeId AS employeeid, e.EmployeeName AS employeename, e.LoginAccount AS loginaccount,
           e.SpeciesNo AS speciesno, s.speciesname
    FROM p_employeetab e
    LEFT JOIN p_employeespectab s ON s.speciesno = e.SpeciesNo
    WHERE ISNULL(e.Sign, 0) = 0 AND ISNULL(e.UseFlag, 1) = 1
      AND (ISNULL(@speciesNo, '') = '' OR e.SpeciesNo LIKE @speciesNo + '%')
    ORDER BY e.EmployeeName
    RETURN 1
END
GO

-- p_getAuthorityByEmpid: a user's rights of one kind (@typeId 1 operate rights "operview", 2 read rights "redview"):
-- the menu ids of the roles he belongs to (p_systemRoleSetTab.EditPurview / ReadPurview) and his own
-- (p_employeetab.OperView / RedView); roles in use have enableflag 0 (DataImpl.DelRoles sets 1). DataImpl.GetUserPrev
-- and SysUserImpl read column pid.
IF OBJECT_ID('p_getAuthorityByEmpid') IS NOT NULL DROP PROCEDURE p_getAuthorityByEmpid
GO
CREATE PROCEDURE p_getAuthorityByEmpid
    @typeId INT,
    @empid INT,
    @operatorId VARCHAR(50) = '',
    @operatorName NVARCHAR(50) = '',
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @pid NVARCHAR(MAX), @roleId INT, @p NVARCHAR(MAX)
    SET @msg = ''
    SET @pid = ''
    SET @roleId = 0
    WHILE 1 = 1
    BEGIN
        SET @p = NULL
        SELECT @roleId = MIN(r.id) FROM p_systemrolesettab r INNER JOIN p_systemroleopersettab o ON o.roleId = r.id
        WHERE o.roleOperatorId = @empid AND ISNULL(r.enableflag, 0) = 0 AND r.id > @roleId
        IF @roleId IS NULL BREAK
        SELECT @p = CASE WHEN @typeId = 1 THEN EditPurview ELSE ReadPurview END FROM p_systemrolesettab WHERE id = @roleId
        IF ISNULL(@p, '') <> ''
            SET @pid = CASE WHEN @pid = '' THEN @p ELSE @pid + ',' + @p END
    END
    SELECT @p = CASE WHEN @typeId = 1 THEN OperView ELSE RedView END FROM p_employeetab WHERE EmployeeId = @empid
    IF ISNULL(@p, '') <> ''
        SET @pid = CASE WHEN @pid = '' THEN @p ELSE @pid + ',' + @p END
    SELECT @pid AS pid
END
GO

-- p_system_cleanlist: a comma list of menu ids without blanks, empty items and repeats.
IF OBJECT_ID('p_system_cleanlist') IS NOT NULL DROP PROCEDURE p_system_cleanlist
GO
CREATE PROCEDURE p_system_cleanlist
    @list NVARCHAR(MAX),
    @result NVARCHAR(MAX) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @item NVARCHAR(100), @pos INT
    SET @result = ''
    SET @list = REPLACE(REPLACE(ISNULL(@list, ''), ' ', ''), ';', ',') + ','
    WHILE LEN(@list) > 0
    BEGIN
        SET @pos = CHARINDEX(',', @list)
        SET @item = LEFT(@list, @pos - 1)
        SET @list = SUBSTRING(@list, @pos + 1, LEN(@list))
        IF @item <> '' AND CHARINDEX(',' + @item + ',', ',' + @result + ',') = 0
            SET @result = CASE WHEN @result = '' THEN @item ELSE @result + ',' + @item END
    END
END
GO

-- p_SystemSetUserPurview: after a user's own rights were saved (ModuleImpl.SaveUserPrev): tidy his right lists.
IF OBJECT_ID('p_SystemSetUserPurview') IS NOT NULL DROP PROCEDURE p_SystemSetUserPurview
GO
CREATE PROCEDURE p_SystemSetUserPurview
    @operatorid INT,
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @oper NVARCHAR(MAX), @read NVARCHAR(MAX)
    SET @msg = ''
    IF NOT EXISTS (SELECT 1 FROM p_employeetab WHERE EmployeeId = @operatorid)
    BEGIN
        SET @msg = N'用户不存在'
        RETURN 0
    END
    SELECT @oper = OperView, @read = RedView FROM p_employeetab WHERE EmployeeId = @operatorid
    EXEC p_system_cleanlist @oper, @oper OUTPUT
    EXEC p_system_cleanlist @read, @read OUTPUT
    UPDATE p_employeetab SET OperView = @oper, RedView = @read WHERE EmployeeId = @operatorid
    RETURN 1
END
GO

-- p_SystemSetRoleUserPurview: after a role or its users were saved (ModuleImpl.SaveRoleUser / SaveRolePrev,
-- DataImpl.SaveRolePurv, which passes the role id as @operatorid): tidy the role's right lists and its users'.
IF OBJECT_ID('p_SystemSetRoleUserPurview') IS NOT NULL DROP PROCEDURE p_SystemSetRoleUserPurview
GO
CREATE PROCEDURE p_SystemSetRoleUserPurview
    @roleid INT = NULL,
    @msg NVARCHAR(2000) OUTPUT,
    @operatorid INT = NULL
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @edit NVARCHAR(MAX), @read NVARCHAR(MAX), @uid INT, @m NVARCHAR(2000)
    SET @msg = ''
    SET @roleid = ISNULL(@roleid, @operatorid)
    IF NOT EXISTS (SELECT 1 FROM p_systemrolesettab WHERE id = @roleid)
    BEGIN
        SET @msg = N'角色不存在'
        RETURN 0
    END
    SELECT @edit = EditPurview, @read = ReadPurview FROM p_systemrolesettab WHERE id = @roleid
    EXEC p_system_cleanlist @edit, @edit OUTPUT
    EXEC p_system_cleanlist @read, @read OUTPUT
    UPDATE p_systemrolesettab SET EditPurview = @edit, ReadPurview = @read WHERE id = @roleid
    SET @uid = 0
    WHILE 1 = 1
    BEGIN
        SELECT @uid = MIN(roleOperatorId) FROM p_systemroleopersettab WHERE roleId = @roleid AND roleOperatorId > @uid
        IF @uid IS NULL BREAK
        EXEC p_SystemSetUserPurview @uid, @m OUTPUT
    END
    RETURN 1
END
GO

-- p_getBaseModuleField: the columns of a module's list for a user (WorkbenchData.GetModuleColumns):
-- fieldname, username1, width, orderid, dataAlign, DataFormat of the visible fields, the user's own grid settings first.
IF OBJECT_ID('p_getBaseModuleField') IS NOT NULL DROP PROCEDURE p_getBaseModuleField
GO
CREATE PROCEDURE p_getBaseModuleField
    @modid VARCHAR(50),
    @operatorname NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON
    SELECT w.FieldName AS fieldname, ISNULL(w.username1, w.username) AS username1, w.sysname,
           ISNULL(g.fieldwidth, w.width) AS width, ISNULL(g.orderid, w.OrderId) AS orderid, w.dataAlign, w.DataFormat
    FROM p_systemwordbooktab w
    LEFT JOIN p_systemgridconfigtab g ON g.formkey = w.tab AND g.fieldname = w.FieldName AND g.userName = @operatorname
    WHERE w.tab = @modid AND ISNULL(g.isvisible, ISNULL(w.visible, 1)) = 1
    ORDER BY ISNULL(g.orderid, w.OrderId), w.id
END
GO
