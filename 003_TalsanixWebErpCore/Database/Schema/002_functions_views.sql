-- Talsanix ERP: scalar functions and views the code calls (SQL Server T-SQL).
-- Applied batch by batch (split on GO lines) after 001_tables.sql; every batch may run again.

-- dbo.P_GetPy(text): first letters of the pinyin of each Chinese character (other characters are kept);
-- used in searches: "name like '%x%' OR dbo.P_GetPy(name) like '%x%'" (PublicUtilImpl, DataImpl.3, employee search).
IF OBJECT_ID('P_GetPy') IS NOT NULL DROP FUNCTION P_GetPy
GO
CREATE FUNCTION P_GetPy (@str NVARCHAR(4000))
RETURNS NVARCHAR(4000)
AS
BEGIN
    DECLARE @word NCHAR(1), @py NVARCHAR(4000), @i INT, @n INT
    SET @py = ''
    SET @i = 1
    SET @n = LEN(ISNULL(@str, ''))
    WHILE @i <= @n
    BEGIN
        SET @word = SUBSTRING(@str, @i, 1)
        IF UNICODE(@word) BETWEEN 19968 AND 40869
            SET @py = @py + ISNULL((SELECT TOP 1 py FROM (
                SELECT 'A' py, N'驁' w UNION ALL SELECT 'B', N'簿' UNION ALL SELECT 'C', N'錯' UNION ALL SELECT 'D', N'鵽'
                UNION ALL SELECT 'E', N'樲' UNION ALL SELECT 'F', N'鰒' UNION ALL SELECT 'G', N'腂' UNION ALL SELECT 'H', N'夻'
                UNION ALL SELECT 'J', N'攈' UNION ALL SELECT 'K', N'穒' UNION ALL SELECT 'L', N'鱳' UNION ALL SELECT 'M', N'旀'
                UNION ALL SELECT 'N', N'桛' UNION ALL SELECT 'O', N'漚' UNION ALL SELECT 'P', N'曝' UNION ALL SELECT 'Q', N'囕'
                UNION ALL SELECT 'R', N'鶸' UNION ALL SELECT 'S', N'蜶' UNION ALL SELECT 'T', N'籜' UNION ALL SELECT 'W', N'鶩'
                UNION ALL SELECT 'X', N'鑂' UNION ALL SELECT 'Y', N'韻' UNION ALL SELECT 'Z', N'咗') t
                WHERE w >= @word COLLATE Chinese_PRC_CS_AS_KS_WS ORDER BY py), @word)
        ELSE
            SET @py = @py + @word
        SET @i = @i + 1
    END
    RETURN @py
END
GO

-- dbo.P_GetOperator(employeeId): the employee's name (audit lists: operator, affirmer).
IF OBJECT_ID('P_GetOperator') IS NOT NULL DROP FUNCTION P_GetOperator
GO
CREATE FUNCTION P_GetOperator (@operatorId INT)
RETURNS NVARCHAR(200)
AS
BEGIN
    DECLARE @name NVARCHAR(200)
    SELECT TOP 1 @name = EmployeeName FROM p_employeetab WHERE EmployeeId = @operatorId
    RETURN @name
END
GO

-- dbo.P_GetFlowNextName(typeCode, stepCode): name of the step a record waits on (task list "需：<step>").
IF OBJECT_ID('P_GetFlowNextName') IS NOT NULL DROP FUNCTION P_GetFlowNextName
GO
CREATE FUNCTION P_GetFlowNextName (@typeCode VARCHAR(50), @stepCode INT)
RETURNS NVARCHAR(200)
AS
BEGIN
    DECLARE @name NVARCHAR(200)
    SELECT TOP 1 @name = stepname FROM p_systemdlltabflow WHERE typecode = @typeCode AND stepcode = @stepCode
    IF @name IS NULL
        SELECT TOP 1 @name = stepname FROM p_systembillflow WHERE typecode = @typeCode AND stepcode = @stepCode
    RETURN ISNULL(@name, '')
END
GO

-- dbo.fun_getRelativePath(dirId): folder path of an attachment directory (names from the root down, '/' separated).
IF OBJECT_ID('fun_getRelativePath') IS NOT NULL DROP FUNCTION fun_getRelativePath
GO
CREATE FUNCTION fun_getRelativePath (@id VARCHAR(50))
RETURNS NVARCHAR(2000)
AS
BEGIN
    DECLARE @path NVARCHAR(2000), @name NVARCHAR(500), @parent INT, @dirId INT, @depth INT
    SET @path = ''
    SET @depth = 0
    SET @dirId = CASE WHEN ISNUMERIC(@id) = 1 THEN CAST(@id AS INT) ELSE 0 END
    WHILE @dirId > 0 AND @depth < 50
    BEGIN
        SET @name = NULL
        SET @parent = 0
        SELECT @name = ISNULL(vname, sName), @parent = ISNULL(ParentId, 0) FROM p_fm_directorytab WHERE dirId = @dirId
        IF @name IS NULL BREAK
        SET @path = CASE WHEN @path = '' THEN @name ELSE @name + '/' + @path END
        SET @dirId = @parent
        SET @depth = @depth + 1
    END
    RETURN @path
END
GO

-- dbo.fun_fm_getRelativePath(dirId, moduleCodeOrIdValue, specNo): folder of a record's attachments:
-- <directory path>/<record id>[/<attachment species>] (DataImpl.GetAcFileFolder); the record id is not added again
-- when the directory is the record's own (DataImpl.GetAlbumDirId: PID = record id).
IF OBJECT_ID('fun_fm_getRelativePath') IS NOT NULL DROP FUNCTION fun_fm_getRelativePath
GO
CREATE FUNCTION fun_fm_getRelativePath (@id VARCHAR(50), @moduleOrId NVARCHAR(200), @specNo VARCHAR(200))
RETURNS NVARCHAR(2000)
AS
BEGIN
    DECLARE @path NVARCHAR(2000)
    SET @path = dbo.fun_getRelativePath(@id)
    IF ISNULL(@moduleOrId, '') <> '' AND NOT EXISTS (SELECT 1 FROM p_fm_directorytab WHERE CAST(dirId AS VARCHAR(50)) = @id AND PID = @moduleOrId)
        SET @path = CASE WHEN @path = '' THEN @moduleOrId ELSE @path + '/' + @moduleOrId END
    IF ISNULL(@specNo, '') <> ''
        SET @path = CASE WHEN @path = '' THEN @specNo ELSE @path + '/' + @specNo END
    RETURN @path
END
GO

-- dbo.fun_fm_getAbsolutePath(fileId) / dbo.fun_fm_getAbsFilePath(fileId): path of a stored file under the file root.
IF OBJECT_ID('fun_fm_getAbsolutePath') IS NOT NULL DROP FUNCTION fun_fm_getAbsolutePath
GO
CREATE FUNCTION fun_fm_getAbsolutePath (@fileId VARCHAR(50))
RETURNS NVARCHAR(2000)
AS
BEGIN
    DECLARE @path NVARCHAR(2000), @name NVARCHAR(500), @parent INT
    SELECT TOP 1 @name = ISNULL(vname, sName), @parent = ISNULL(ParentId, 0)
    FROM p_fm_filetab WHERE CAST(fileId AS VARCHAR(50)) = @fileId
    IF @name IS NULL RETURN NULL
    SET @path = dbo.fun_getRelativePath(CAST(@parent AS VARCHAR(50)))
    RETURN CASE WHEN @path = '' THEN @name ELSE @path + '/' + @name END
END
GO

IF OBJECT_ID('fun_fm_getAbsFilePath') IS NOT NULL DROP FUNCTION fun_fm_getAbsFilePath
GO
CREATE FUNCTION fun_fm_getAbsFilePath (@fileId VARCHAR(50))
RETURNS NVARCHAR(2000)
AS
BEGIN
    RETURN dbo.fun_fm_getAbsolutePath(@fileId)
END
GO

-- v_systemdlltab: base modules and bill types in one list (as UpdateImpl.UpdateView defines it).
IF OBJECT_ID('v_systemdlltab') IS NOT NULL DROP VIEW v_systemdlltab
GO
CREATE VIEW v_systemdlltab
AS
SELECT DllCoid, ToolsName, dirid, bmpSpec, 1 AS modType, isReport, SQLDT1 AS TableName, [sql] FROM p_systemdlltab
UNION ALL
SELECT typecode, typename, dirid, bmpspec, 2 AS modType, 0 AS isReport, masterTable AS TableName, masterSql FROM p_systembilltype
GO

-- wms_billflowOperView: every record waiting in an audit flow (base: p_baseflowoper, bill: wms_billflowoper),
-- with its module's name; the task/notice lists filter it by operators.
IF OBJECT_ID('wms_billflowOperView') IS NOT NULL DROP VIEW wms_billflowOperView
GO
CREATE VIEW wms_billflowOperView
AS
SELECT o.modid, o.keyvalue, o.modid AS typeCode, d.ToolsName AS typeName,
       m.DllFileName AS dllfilename, o.operators, CAST(NULL AS NVARCHAR(2000)) AS auditoperators, o.stepcode, o.stepover,
       o.operatorid AS OperatorId, o.operatedate, CAST(NULL AS INT) AS serverId, o.modid AS targetdllcoid, m.DllFileName AS targetdllname
FROM p_baseflowoper o
LEFT JOIN p_systemdlltab d ON d.DllCoid = o.modid
LEFT JOIN p_formmenuconfigtab m ON m.MenuId = (SELECT MIN(MenuId) FROM p_formmenuconfigtab x WHERE x.UrlParams = o.modid)
UNION ALL
SELECT o.modid, o.keyvalue, o.modid, b.typename,
       m.DllFileName, o.operators, NULL, o.stepcode, o.stepover,
       o.operatorid, o.operatedate, NULL, o.modid, m.DllFileName
FROM wms_billflowoper o
LEFT JOIN p_systembilltype b ON b.typeCode = o.modid
LEFT JOIN p_formmenuconfigtab m ON m.MenuId = (SELECT MIN(MenuId) FROM p_formmenuconfigtab x WHERE x.UrlParams = o.modid)
GO

-- V_GetBillStateView: bills waiting for audit (app notices).
IF OBJECT_ID('V_GetBillStateView') IS NOT NULL DROP VIEW V_GetBillStateView
GO
CREATE VIEW V_GetBillStateView
AS
SELECT o.modid AS menucode, b.typename AS MenuName, o.keyvalue AS BillID, o.operatedate AS CreateDate,
       o.operators AS auditpurview, o.stepcode, o.stepover
FROM wms_billflowoper o
INNER JOIN p_systembilltype b ON b.typeCode = o.modid
WHERE ISNULL(o.stepover, 0) = 0
GO

-- V_GetAppBaseModuleView: module entries for the app (code, name, menu).
IF OBJECT_ID('V_GetAppBaseModuleView') IS NOT NULL DROP VIEW V_GetAppBaseModuleView
GO
CREATE VIEW V_GetAppBaseModuleView
AS
SELECT d.DllCoid AS menucode, d.ToolsName AS modulename, m.MenuId AS menuid, m.DllFileName AS dllname
FROM p_systemdlltab d
LEFT JOIN p_formmenuconfigtab m ON m.MenuId = (SELECT MIN(MenuId) FROM p_formmenuconfigtab x WHERE x.UrlParams = d.DllCoid)
UNION ALL
SELECT b.typeCode, b.typename, m.MenuId, m.DllFileName
FROM p_systembilltype b
LEFT JOIN p_formmenuconfigtab m ON m.MenuId = (SELECT MIN(MenuId) FROM p_formmenuconfigtab x WHERE x.UrlParams = b.typeCode)
GO

-- v_systemcontrollocation: field layout of a form (field definitions with their saved positions).
IF OBJECT_ID('v_systemcontrollocation') IS NOT NULL DROP VIEW v_systemcontrollocation
GO
CREATE VIEW v_systemcontrollocation
AS
SELECT w.id, w.tab AS formKey, w.FieldName, w.username AS userName, w.FieldType AS fieldtypeid,
       ISNULL(l.controlWidth, w.ControlWidth) AS ControlWidth, ISNULL(l.controlHeight, w.ControlHeight) AS ControlHeight,
       ISNULL(l.controlTop, w.ControlTop) AS ControlTop, ISNULL(l.controlLeft, w.ControlLeft) AS ControlLeft,
       w.visible, w.Nullable AS nullable, w.edited, w.lookupSql, w.lookupKeyField, w.lookupResult, w.calcExpr, w.calcOrder,
       w.unionValue, w.unionFields, w.DataFormat AS dataformat, w.InputHintText, w.TitleColor, w.limitLen, w.defaultvalue
FROM p_systemwordbooktab w
LEFT JOIN p_systemcontrollocation l ON l.formKey = w.tab AND l.FieldName = w.FieldName
GO

-- P_employeeBaseView: employees with department (employee picker).
IF OBJECT_ID('P_employeeBaseView') IS NOT NULL DROP VIEW P_employeeBaseView
GO
CREATE VIEW P_employeeBaseView
AS
SELECT e.EmployeeId AS employeeid, e.LoginAccount AS loginaccount, e.EmployeeName AS employeename,
       d.departmentname, s.speciesname, e.UseFlag AS useflag,
       e.EmployeeId AS [员工ID], e.EmployeeName AS [员工姓名], e.LoginAccount AS [员工工号]
FROM p_employeetab e
LEFT JOIN p_departmenttab d ON d.departmentid = e.DepartmentId
LEFT JOIN p_employeespectab s ON s.speciesno = e.SpeciesNo
WHERE ISNULL(e.Sign, 0) = 0
GO

-- Views the DataImpl (____/ERP copy) reads by name through AdsOperater.GetList/GetDataTable/GetDataRow/Count,
-- over the product's own tables:
-- wms_menu1: the base modules (DataImpl.IsBaseModule counts menuid).
IF OBJECT_ID('wms_menu1') IS NOT NULL DROP VIEW wms_menu1
GO
CREATE VIEW wms_menu1
AS
SELECT DllCoid AS menuid, ToolsName AS menuname, ISNULL(NULLIF(sqldt1, ''), TableName) AS tablename, formkey
FROM p_systemdlltab
GO

-- WMS_MENU_PROPERTY: context-menu buttons of a module (DataImpl.GetRightMenuRows by formkey, menutype, id),
-- with the names GetPopupMenus gives them.
IF OBJECT_ID('WMS_MENU_PROPERTY') IS NOT NULL DROP VIEW WMS_MENU_PROPERTY
GO
CREATE VIEW WMS_MENU_PROPERTY
AS
SELECT tab AS formkey, ISNULL(menutype, 0) AS menutype, visible, ShowMobile, orderid, id, privilegeoper, dllname AS library, action,
       dllpar1 AS param1, dllpar2 AS param2, dllpar3 AS param3, dllpar4 AS param4, dllpar5 AS param5, dllpar6 AS param6,
       dllpar7 AS param7, dllpar8 AS param8, dllpar9 AS param9, dllpar10 AS param10, maxwindow, menuname AS menucaption, menucond,
       actiontype, beforemsg, ifrefresh AS refresh, DBClickEvent AS dbclick, ifMoreClick AS multi, mergeExec AS [merge],
       showtoolbar AS toBar, showMode, isCopy, beforeTab, ISNULL(isStartRun, 0) AS notRec, defailtImage AS icon,
       ISNULL(disabletype, 0) AS disabletype, ISNULL(hintMsg, '') AS desp, ISNULL(countSql, '') AS countSql, isMrpClickBtn
FROM p_systempopupmenu
GO

-- ERPformatColumns: display formats of a module's fields (DataImpl.GetFormatColumns by ModuleId).
IF OBJECT_ID('ERPformatColumns') IS NOT NULL DROP VIEW ERPformatColumns
GO
CREATE VIEW ERPformatColumns
AS
SELECT tab AS ModuleId, FieldName AS fieldname, DataFormat AS dataformat
FROM p_systemwordbooktab WHERE ISNULL(DataFormat, '') <> ''
GO

-- ERPcolorAndboxColumns: coloured and lookup fields of a module (DataImpl.GetColorAndBoxColumns by ModuleId).
IF OBJECT_ID('ERPcolorAndboxColumns') IS NOT NULL DROP VIEW ERPcolorAndboxColumns
GO
CREATE VIEW ERPcolorAndboxColumns
AS
SELECT tab AS ModuleId, FieldName AS fieldname, fieldsqlTag AS FieldType, FieldSQL AS fieldsql, fieldsqlid AS valuemember,
       fieldsqlname AS displaymember, TitleColor AS fontcolor
FROM p_systemwordbooktab
WHERE ISNULL(TitleColor, '') <> '' OR (ISNULL(FieldSQL, '') <> '' AND ISNULL(fieldsqlname, '') <> '' AND ISNULL(fieldsqlid, '') <> '')
GO

-- GetColumnDescribe: a column's kind (DataImpl.GetTableColumnType by tablename, colname): 4 integer, 2 decimal, 7 date, 0 text.
IF OBJECT_ID('GetColumnDescribe') IS NOT NULL DROP VIEW GetColumnDescribe
GO
CREATE VIEW GetColumnDescribe
AS
SELECT o.name AS tablename, c.name AS colname,
       CASE WHEN c.xtype IN (48, 52, 56, 127) THEN 4
            WHEN c.xtype IN (59, 60, 62, 106, 108, 122) THEN 2
            WHEN c.xtype IN (40, 42, 58, 61) THEN 7
            ELSE 0 END AS type
FROM syscolumns c INNER JOIN sysobjects o ON o.id = c.id
GO

-- AttcModules: attachment modules of a module (DataImpl.GetAttcModules by ModuleId).
IF OBJECT_ID('AttcModules') IS NOT NULL DROP VIEW AttcModules
GO
CREATE VIEW AttcModules
AS
SELECT tab AS ModuleId, id, attachname, attachType, attachIMG, unionmodule, unionvalue, unionCond, library, params, orderid, isVisible
FROM p_systemdlltabattach
GO

-- p_systemRoleTab: the roles as DataImpl.GetRoles lists them; roles are kept in p_systemRoleSetTab
-- (SaveRolePrev/SaveRoleUser/GetRoleUsers/p_getAuthorityByEmpid), so this is a view of it.
IF OBJECT_ID('p_systemRoleTab') IS NOT NULL DROP VIEW p_systemRoleTab
GO
CREATE VIEW p_systemRoleTab
AS
SELECT id, roleName, enableflag, ReadPurview, EditPurview, remark FROM p_systemrolesettab
GO
