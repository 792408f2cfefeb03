-- Seed data for runs and tests (applied after 003_TalsanixWebErpCore/Database/Schema/*.sql, batch by batch on GO lines).
-- Users (sign in by EmployeeName; Password = MD5Util.UserMd5(password) = upper-case hex MD5 of the UTF-8 text):
--   管理员 / admin   (EmployeeId 1, role 系统管理员: every menu)
--   zhangsan / 123456 (EmployeeId 2, role 业务员; first audit step)
--   lisi / 123456     (EmployeeId 3, role 业务员; second audit step)
-- Modules:
--   BM01 客户档案 (base module, table bas_customer, key id, flow columns prefix cu_) with detail grid BM02 联系人
--        (base module, table bas_custcontact, linked by cust_id = bas_customer.id); audit flow of two steps.
--   PO01 采购申请单 (bill, master bil_purchase key pu_billdocument_id, detail bil_purchasedetail linked by
--        pd_billdocument_id, detail rows staged in bil_purchasedetail_temp by sysstr); audit flow of two steps:
--        1 部门审核 (zhangsan) -> 2 经理审批 (lisi).
-- Menus: MenuId 1 客户档案 (BM01), 2 采购申请单 (PO01), 3 联系人 (BM02).
-- Records: customers 1 (2 contacts) and 2 (1 contact), drafts; bills PO202601010001 (2 lines, submitted, waits on
--   step 1) and PO202601020001 (1 line, draft). Also: context menus, schemes, messages, comments, desktop items, areas.

IF NOT EXISTS (SELECT 1 FROM p_SystemTab)
    INSERT INTO p_SystemTab (AuditChangeRecord) VALUES (0)
UPDATE p_SystemTab SET ClientCode = 'TSX', ClientName = N'塔尔萨尼克斯', ClientEnName = 'Talsanix', WebClientName = N'塔尔萨尼克斯ERP',
    Copyright = 'Talsanix', OAUrl = 'http://127.0.0.1', AttcPath = 'fileRoot', JPushAppKey = 'testappkey', JPushMaster_Secret = 'testsecret'
WHERE ClientCode IS NULL
GO

-- users, department, roles
IF NOT EXISTS (SELECT 1 FROM p_employeetab)
BEGIN
    INSERT INTO p_departmenttab (departmentname, speciesno, parentid) VALUES (N'总部', '01', 0)
    INSERT INTO p_employeespectab (speciesno, speciesname, parentid) VALUES ('01', N'总部', 0)
    INSERT INTO p_employeetab (EmployeeName, LoginAccount, Password, DepartmentId, SpeciesNo, Sign, UseFlag, jobNumber, p_emp_phone)
    VALUES (N'管理员', 'admin', '21232F297A57A5A743894A0E4A801FC3', 1, '01', 0, 1, 'A001', '13800000001')
    INSERT INTO p_employeetab (EmployeeName, LoginAccount, Password, DepartmentId, SpeciesNo, Sign, UseFlag, jobNumber, p_emp_phone)
    VALUES ('zhangsan', 'zhangsan', 'E10ADC3949BA59ABBE56E057F20F883E', 1, '01', 0, 1, 'A002', '13800000002')
    INSERT INTO p_employeetab (EmployeeName, LoginAccount, Password, DepartmentId, SpeciesNo, Sign, UseFlag, jobNumber, p_emp_phone)
    VALUES ('lisi', 'lisi', 'E10ADC3949BA59ABBE56E057F20F883E', 1, '01', 0, 1, 'A003', '13800000003')
    INSERT INTO p_systemrolesettab (roleName, enableflag, EditPurview, ReadPurview) VALUES (N'系统管理员', 0, '1,2,3', '')
    INSERT INTO p_systemrolesettab (roleName, enableflag, EditPurview, ReadPurview) VALUES (N'业务员', 0, '1,2', '3')
    INSERT INTO p_systemroleopersettab (roleId, roleOperatorId, operatorname) VALUES (1, 1, N'管理员')
    INSERT INTO p_systemroleopersettab (roleId, roleOperatorId, operatorname) VALUES (2, 2, 'zhangsan')
    INSERT INTO p_systemroleopersettab (roleId, roleOperatorId, operatorname) VALUES (2, 3, 'lisi')
END
GO

-- subsystems and menus
IF NOT EXISTS (SELECT 1 FROM p_formmenuconfigtab)
BEGIN
    INSERT INTO p_subsystemtab (SubSysName, orderid, UseEd, visible, webshow) VALUES (N'基础资料', 1, 1, 0, 1)
    INSERT INTO p_subsystemtab (SubSysName, orderid, UseEd, visible, webshow) VALUES (N'采购管理', 2, 1, 0, 1)
    INSERT INTO p_formmenuconfigtab (SubSysId, ParentId, MenuCaption, MenuStruct, UrlParams, PurviewId, DllFileName, TargetMode, UseFlag, OrderId)
    VALUES (1, 0, N'客户档案', '01', 'BM01', 'BM01', 'Talsanix.PubBrower.dll', 0, 1, 1)
    INSERT INTO p_formmenuconfigtab (SubSysId, ParentId, MenuCaption, MenuStruct, UrlParams, PurviewId, DllFileName, TargetMode, UseFlag, OrderId, billFlag)
    VALUES (2, 0, N'采购申请单', '01', 'PO01', 'PO01', 'Talsanix.PubAccraditation.dll', 0, 1, 2, 1)
    INSERT INTO p_formmenuconfigtab (SubSysId, ParentId, MenuCaption, MenuStruct, UrlParams, PurviewId, DllFileName, TargetMode, UseFlag, OrderId)
    VALUES (1, 1, N'联系人', '0101', 'BM02', 'BM02', 'Talsanix.PubBrower.dll', 0, 1, 3)
END
GO

-- business tables of the seeded modules
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bas_customer' AND xtype='U')
CREATE TABLE bas_customer (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CustCode VARCHAR(50) NULL,
    CustName NVARCHAR(100) NULL,
    Phone VARCHAR(50) NULL,
    Remark NVARCHAR(500) NULL,
    cu_stepcode INT NULL DEFAULT 0,
    cu_billtype INT NULL DEFAULT 0,
    cu_stepover INT NULL DEFAULT 0,
    cu_cancelFlag INT NULL DEFAULT 0,
    cu_operatorid INT NULL,
    cu_Operatedate DATETIME NULL,
    cu_affirmer INT NULL,
    cu_AffirmDate DATETIME NULL,
    cu_StepOverName NVARCHAR(50) NULL,
    cu_StepOverTime DATETIME NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bas_custcontact' AND xtype='U')
CREATE TABLE bas_custcontact (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    cust_id INT NULL,
    ContactName NVARCHAR(50) NULL,
    Mobile VARCHAR(50) NULL,
    Title NVARCHAR(50) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bil_purchase' AND xtype='U')
CREATE TABLE bil_purchase (
    pu_billdocument_id VARCHAR(50) NOT NULL PRIMARY KEY,
    pu_billdate DATETIME NULL DEFAULT getdate(),
    pu_supplier NVARCHAR(100) NULL,
    pu_amount DECIMAL(18,2) NULL DEFAULT 0,
    pu_remark NVARCHAR(500) NULL,
    pu_operator NVARCHAR(50) NULL,
    pu_stepcode INT NULL DEFAULT 0,
    pu_billtype INT NULL DEFAULT 0,
    pu_stepover INT NULL DEFAULT 0,
    pu_cancelFlag INT NULL DEFAULT 0,
    pu_operatorid INT NULL,
    pu_Operatedate DATETIME NULL,
    pu_affirmer INT NULL,
    pu_AffirmDate DATETIME NULL,
    pu_StepOverName NVARCHAR(50) NULL,
    pu_StepOverTime DATETIME NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bil_purchasedetail' AND xtype='U')
CREATE TABLE bil_purchasedetail (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    pd_billdocument_id VARCHAR(50) NULL,
    pd_goods NVARCHAR(100) NULL,
    pd_qty DECIMAL(18,2) NULL DEFAULT 0,
    pd_price DECIMAL(18,2) NULL DEFAULT 0,
    pd_amount DECIMAL(18,2) NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bil_purchasedetail_temp' AND xtype='U')
CREATE TABLE bil_purchasedetail_temp (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    pd_billdocument_id VARCHAR(50) NULL,
    pd_goods NVARCHAR(100) NULL,
    pd_qty DECIMAL(18,2) NULL DEFAULT 0,
    pd_price DECIMAL(18,2) NULL DEFAULT 0,
    pd_amount DECIMAL(18,2) NULL DEFAULT 0,
    sysstr VARCHAR(100) NULL
)
GO

-- column prefixes of the business tables (BillModule.MenuPrefix / detailprefix)
IF NOT EXISTS (SELECT 1 FROM p_systemtables)
BEGIN
    INSERT INTO p_systemtables (table_name, column_prefix, typeCode) VALUES ('bas_customer', 'cu_', 'BM01')
    INSERT INTO p_systemtables (table_name, column_prefix, typeCode) VALUES ('bas_custcontact', 'cc_', 'BM02')
    INSERT INTO p_systemtables (table_name, column_prefix, typeCode) VALUES ('bil_purchase', 'pu_', 'PO01')
    INSERT INTO p_systemtables (table_name, column_prefix, typeCode) VALUES ('bil_purchasedetail', 'pd_', 'PO01')
END
GO

-- base module BM01 客户档案 and its detail module BM02 联系人
IF NOT EXISTS (SELECT 1 FROM p_systemdlltab WHERE DllCoid = 'BM01')
BEGIN
    INSERT INTO p_systemdlltab (DllCoid, MenuCode, ToolsName, TableName, sqldt1, [SQL], formkey, condkey, IdField, MenuPrefix, IsBase, dlltype, dirid, BmpSpec,
        pagerflag, pagesize, searchable, AddFlag, SaveFlag, DeleteFlag, EditFlag, SaveApplyFlag, newVer, newWFVer, IsReport, ReportFlag,
        CountSql, tasksql)
    VALUES ('BM01', 'BM01', N'客户档案', 'bas_customer', 'bas_customer', 'select * from bas_customer', 'F-BM01', 'C-BM01', 'id', 'cu_', 1, 0, 1, '0101',
        1, 20, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0,
        'select count(1) from bas_customer where isnull(cu_stepover,0)=0 and isnull(cu_stepcode,0)>0',
        'select * from bas_customer where isnull(cu_stepover,0)=0 and isnull(cu_stepcode,0)>0')
    INSERT INTO p_systemdlltab (DllCoid, MenuCode, ToolsName, TableName, sqldt1, [SQL], formkey, IdField, MenuPrefix, IsBase, dlltype,
        pagerflag, pagesize, searchable, AddFlag, SaveFlag, DeleteFlag, EditFlag, newVer, IsReport, ReportFlag)
    VALUES ('BM02', 'BM02', N'联系人', 'bas_custcontact', 'bas_custcontact', 'select * from bas_custcontact', 'F-BM02', 'id', 'cc_', 1, 0,
        1, 20, 1, 1, 1, 1, 1, 1, 0, 0)

    -- key field as GetModuleIdField reads it (p_systemformidtoidenttab joined to p_systemcmptab by module code)
    INSERT INTO p_systemformidtoidenttab (modulename, fieldname, specname, moduleid) VALUES ('tab', 'id', '', 'BM01')
    INSERT INTO p_systemcmptab (cmpid, FormKey, TabName) VALUES (1, 'BM01', 'bas_customer')
    INSERT INTO p_systemformidtoidenttab (modulename, fieldname, specname, moduleid) VALUES ('tab', 'id', '', 'BM02')
    INSERT INTO p_systemcmptab (cmpid, FormKey, TabName) VALUES (2, 'BM02', 'bas_custcontact')

    -- fields (p_systemwordbooktab.tab = module code). Flags as the code reads them: edited/Edit 1 = read only (Field.readOnly),
    -- addVisible 1 = disabled on the add/edit form, vislble 1 = hidden in the grid, Nullable 0 = required; in the grid/source/
    -- detail tables isVisible 0 = shown.
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM01', 'id', N'编号', N'编号', N'编号', 0, 60, 1, 1, 1, 1, 1, 0, 1, 1, 120)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM01', 'CustCode', N'客户编码', N'客户编码', N'客户编码', 0, 100, 2, 1, 0, 0, 0, 0, 0, 0, 200)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM01', 'CustName', N'客户名称', N'客户名称', N'客户名称', 0, 160, 3, 1, 0, 0, 0, 0, 0, 0, 200)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM01', 'Phone', N'电话', N'电话', N'电话', 0, 120, 4, 1, 0, 0, 0, 0, 1, 1, 200)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM01', 'Remark', N'备注', N'备注', N'备注', 0, 200, 5, 1, 0, 0, 0, 0, 1, 1, 300)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM02', 'id', N'编号', N'编号', N'编号', 0, 60, 1, 1, 1, 1, 1, 0, 1, 1, 120)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM02', 'cust_id', N'客户', N'客户', N'客户', 0, 60, 2, 1, 1, 0, 0, 0, 1, 1, 120)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM02', 'ContactName', N'联系人', N'联系人', N'联系人', 0, 100, 3, 1, 0, 0, 0, 0, 0, 0, 200)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM02', 'Mobile', N'手机', N'手机', N'手机', 0, 120, 4, 1, 0, 0, 0, 0, 1, 1, 200)
    INSERT INTO p_systemwordbooktab (tab, FieldName, username, username1, sysname, FieldType, width, OrderId, visible, vislble, edited, Edit, addVisible, tagid, Nullable, ControlWidth)
    VALUES ('BM02', 'Title', N'职务', N'职务', N'职务', 0, 100, 5, 1, 0, 0, 0, 0, 1, 1, 200)

    -- BM02.cust_id picks a customer (GetFieldData: fieldsql / fieldsqlid / fieldsqlname; GetFieldUnionData: unionValue);
    -- BM01's card columns in bs_order (ModuleImpl.SetMain -> GetSortColumns)
    UPDATE p_systemwordbooktab SET fieldsqlTag = '2', FieldSQL = 'select id,custname from bas_customer', fieldsqlid = 'id', fieldsqlname = 'custname',
        unionValue = 'select id,custname,phone from bas_customer where id={cust_id}', unionFields = 'custname,phone'
    WHERE tab = 'BM02' AND FieldName = 'cust_id'
    UPDATE p_systemwordbooktab SET bs_order = OrderId - 1 WHERE tab = 'BM01' AND FieldName IN ('CustCode', 'CustName', 'Phone')

    -- the detail grid of BM01: rows of BM02 whose cust_id is the customer's id
    INSERT INTO p_systemdlltabdetail (tab, tabKey, detailName, detailSQL, detailType, isVisible, formkey, detailKey, orderid,
        UnionModule, UnionMenuCode, unionValue, UnionField, unionparentfield, UnionKey, autoRefresh, DllCoid, title, attachname, TableName, IdField, AddFlag, DeleteFlag, EditFlag)
    VALUES ('BM01', 'F-BM01', N'联系人', 'select * from bas_custcontact where cust_id={parent.id}', 0, 0, 'F-BM02', 'BM02', 1,
        'BM02', 'BM02', 'cust_id', 'cust_id', 'id', 'BM02', 1, 'BM01', N'联系人', N'联系人', 'bas_custcontact', 'id', 1, 1, 1)
    INSERT INTO p_systemdlltabdetailgrid (detailId, formkey, detailKey, FieldName, username, sysname, width, orderid, isVisible, edited, dataAlign)
    VALUES (1, 'F-BM02', 'BM02', 'ContactName', N'联系人', N'联系人', 100, 1, 0, 0, 0)
    INSERT INTO p_systemdlltabdetailgrid (detailId, formkey, detailKey, FieldName, username, sysname, width, orderid, isVisible, edited, dataAlign)
    VALUES (1, 'F-BM02', 'BM02', 'Mobile', N'手机', N'手机', 120, 2, 0, 0, 0)
    INSERT INTO p_systemdlltabdetailgrid (detailId, formkey, detailKey, FieldName, username, sysname, width, orderid, isVisible, edited, dataAlign)
    VALUES (1, 'F-BM02', 'BM02', 'Title', N'职务', N'职务', 100, 3, 0, 0, 0)

    -- audit flow of BM01: 1 部门审核 (zhangsan) -> 2 经理审批 (lisi)
    INSERT INTO p_systemdlltabflow (typecode, stepcode, stepname, stepgroup, OperUser, ViewUser, stepapplytext, stepbacktext, stepsql, orderid)
    VALUES ('BM01', 1, N'部门审核', 0, 'zhangsan', 'zhangsan,lisi', N'审核', N'退回', 'select * from bas_customer where isnull(cu_stepover,0)=0 and cu_stepcode=1', 1)
    INSERT INTO p_systemdlltabflow (typecode, stepcode, stepname, stepgroup, OperUser, ViewUser, stepapplytext, stepbacktext, stepsql, orderid)
    VALUES ('BM01', 2, N'经理审批', 0, 'lisi', 'zhangsan,lisi', N'审批', N'退回', 'select * from bas_customer where isnull(cu_stepover,0)=0 and cu_stepcode=2', 2)
    INSERT INTO p_systemdlltabflowtypestep (typecode, billtype, stepcode, stepname, stepgroup, nextstepcode, autostep, StepClosed, operuser, viewuser)
    VALUES ('BM01', 0, 1, N'部门审核', 0, 2, 0, 0, 'zhangsan', 'zhangsan,lisi')
    INSERT INTO p_systemdlltabflowtypestep (typecode, billtype, stepcode, stepname, stepgroup, nextstepcode, autostep, StepClosed, operuser, viewuser)
    VALUES ('BM01', 0, 2, N'经理审批', 0, 0, 0, 0, 'lisi', 'zhangsan,lisi')

    -- search conditions of BM01 (condkey C-BM01; DataImpl.GetCondition reads wms_control by formkey)
    INSERT INTO wms_control (formkey, visible, FieldName, FieldCaption, FieldType, ControlWidth, ControlHeight, TabOrderId, orderid, Nullable, WhereCond)
    VALUES ('C-BM01', 1, 'CustName', N'客户名称', 0, 160, 21, 1, 1, 1, 'and CustName like ''%{value}%''')
    INSERT INTO wms_control (formkey, visible, FieldName, FieldCaption, FieldType, ControlWidth, ControlHeight, TabOrderId, orderid, Nullable, WhereCond)
    VALUES ('C-BM01', 1, 'Phone', N'电话', 0, 120, 21, 2, 2, 1, 'and Phone like ''%{value}%''')

    -- records
    INSERT INTO bas_customer (CustCode, CustName, Phone, Remark) VALUES ('C001', N'华东贸易有限公司', '021-55550001', N'老客户')
    INSERT INTO bas_customer (CustCode, CustName, Phone, Remark) VALUES ('C002', N'北方机械厂', '010-55550002', '')
    INSERT INTO bas_custcontact (cust_id, ContactName, Mobile, Title) VALUES (1, N'王经理', '13900000001', N'采购经理')
    INSERT INTO bas_custcontact (cust_id, ContactName, Mobile, Title) VALUES (1, N'赵会计', '13900000002', N'会计')
    INSERT INTO bas_custcontact (cust_id, ContactName, Mobile, Title) VALUES (2, N'钱厂长', '13900000003', N'厂长')
END
GO

-- bill PO01 采购申请单
IF NOT EXISTS (SELECT 1 FROM p_systembilltype WHERE typeCode = 'PO01')
BEGIN
    INSERT INTO p_systembilltype (typeCode, typename, MenuCode, formkey, MasterTable, MasterSql, DetailTable, DetailSQL, billSeq, BillNoPrefix, BillNoLength,
        billHeight, dirId, bmpSpec, canCopy, applyComfirm, canImport, canExport, bhasdetail, addEmptyRow, newver, newWFVer, redbill, EmptyDetailFlag,
        tasksql, CountSql)
    VALUES ('PO01', N'采购申请单', 'PO01', 'F-PO01', 'bil_purchase', 'select * from bil_purchase',
        'bil_purchasedetail', 'select * from bil_purchasedetail where pd_billdocument_id=''{pu_billdocument_id}''', 'PO01', 'PO', 4,
        120, 2, '0201', 1, 0, 0, 1, 1, 0, 1, 1, 0, 0,
        'select * from bil_purchase where isnull(pu_stepover,0)=0 and isnull(pu_stepcode,0)>0',
        'select count(1) from bil_purchase where isnull(pu_stepover,0)=0 and isnull(pu_stepcode,0)>0')

    -- master fields
    INSERT INTO p_systembillinfo (typeCode, FieldName, username, sysname, fieldtypeid, FieldType, ControlWidth, ControlHeight, ControlTop, ControlLeft, OrderId, visible, isVisible, Nullable, edited, dataformat)
    VALUES ('PO01', 'pu_billdocument_id', N'单据编号', N'单据编号', 0, 0, 200, 22, 10, 10, 1, 1, 0, 1, 1, '')
    INSERT INTO p_systembillinfo (typeCode, FieldName, username, sysname, fieldtypeid, FieldType, ControlWidth, ControlHeight, ControlTop, ControlLeft, OrderId, visible, isVisible, Nullable, edited, dataformat)
    VALUES ('PO01', 'pu_billdate', N'单据日期', N'单据日期', 4, 4, 200, 22, 10, 230, 2, 1, 0, 1, 0, 'yyyy-MM-dd')
    INSERT INTO p_systembillinfo (typeCode, FieldName, username, sysname, fieldtypeid, FieldType, ControlWidth, ControlHeight, ControlTop, ControlLeft, OrderId, visible, isVisible, Nullable, edited, dataformat)
    VALUES ('PO01', 'pu_supplier', N'供应商', N'供应商', 0, 0, 200, 22, 40, 10, 3, 1, 0, 0, 0, '')
    INSERT INTO p_systembillinfo (typeCode, FieldName, username, sysname, fieldtypeid, FieldType, ControlWidth, ControlHeight, ControlTop, ControlLeft, OrderId, visible, isVisible, Nullable, edited, dataformat)
    VALUES ('PO01', 'pu_amount', N'金额', N'金额', 1, 1, 200, 22, 40, 230, 4, 1, 0, 1, 0, '0.00')
    INSERT INTO p_systembillinfo (typeCode, FieldName, username, sysname, fieldtypeid, FieldType, ControlWidth, ControlHeight, ControlTop, ControlLeft, OrderId, visible, isVisible, Nullable, edited, dataformat)
    VALUES ('PO01', 'pu_remark', N'备注', N'备注', 0, 0, 420, 22, 70, 10, 5, 1, 0, 1, 0, '')

    -- detail fields
    INSERT INTO p_systembilldetail (typecode, FieldName, username, sysname, fieldTypeId, FieldType, width, orderid, isvisible, visible, nullable, edited, isSum, dataformat)
    VALUES ('PO01', 'pd_goods', N'物品', N'物品', 0, 0, 160, 1, 0, 1, 0, 0, 0, '')
    INSERT INTO p_systembilldetail (typecode, FieldName, username, sysname, fieldTypeId, FieldType, width, orderid, isvisible, visible, nullable, edited, isSum, dataformat)
    VALUES ('PO01', 'pd_qty', N'数量', N'数量', 1, 1, 80, 2, 0, 1, 1, 0, 1, '0.00')
    INSERT INTO p_systembilldetail (typecode, FieldName, username, sysname, fieldTypeId, FieldType, width, orderid, isvisible, visible, nullable, edited, isSum, dataformat)
    VALUES ('PO01', 'pd_price', N'单价', N'单价', 1, 1, 80, 3, 0, 1, 1, 0, 0, '0.00')
    INSERT INTO p_systembilldetail (typecode, FieldName, username, sysname, fieldTypeId, FieldType, width, orderid, isvisible, visible, nullable, edited, isSum, dataformat, calcExpr)
    VALUES ('PO01', 'pd_amount', N'金额', N'金额', 1, 1, 100, 4, 0, 1, 1, 1, 1, '0.00', '{pd_qty}*{pd_price}')

    -- audit flow: 1 部门审核 (zhangsan) -> 2 经理审批 (lisi)
    INSERT INTO p_systembillflow (typecode, stepcode, stepname, stepgroup, OperUser, ViewUser, stepapplytext, stepbacktext, stepsql, billmodifyfields, orderid)
    VALUES ('PO01', 1, N'部门审核', 0, 'zhangsan', 'zhangsan,lisi', N'审核', N'退回', 'select * from bil_purchase where isnull(pu_stepover,0)=0 and pu_stepcode=1', 'pu_remark', 1)
    INSERT INTO p_systembillflow (typecode, stepcode, stepname, stepgroup, OperUser, ViewUser, stepapplytext, stepbacktext, stepsql, billmodifyfields, orderid)
    VALUES ('PO01', 2, N'经理审批', 0, 'lisi', 'zhangsan,lisi', N'审批', N'退回', 'select * from bil_purchase where isnull(pu_stepover,0)=0 and pu_stepcode=2', '', 2)
    INSERT INTO p_systembillflowtypestep (typecode, billtype, stepcode, stepname, stepgroup, nextstepcode, autostep, StepClosed, operuser, viewuser)
    VALUES ('PO01', 0, 1, N'部门审核', 0, 2, 0, 0, 'zhangsan', 'zhangsan,lisi')
    INSERT INTO p_systembillflowtypestep (typecode, billtype, stepcode, stepname, stepgroup, nextstepcode, autostep, StepClosed, operuser, viewuser)
    VALUES ('PO01', 0, 2, N'经理审批', 0, 0, 0, 0, 'lisi', 'zhangsan,lisi')

    -- master fields as SaveBill reads them (DataImpl.GetBillMasterRows: wms_control_property, model 'w', menuid = bill type)
    INSERT INTO wms_control_property (model, menuid, FieldName, FieldCaption, FieldType, FieldDataType, ControlWidth, ControlTop, ControlLeft, TabOrderId, orderid, Nullable, DataFormat)
    VALUES ('w', 'PO01', 'pu_billdocument_id', N'单据编号', 0, 0, 200, 10, 10, 1, 1, 1, '')
    INSERT INTO wms_control_property (model, menuid, FieldName, FieldCaption, FieldType, FieldDataType, ControlWidth, ControlTop, ControlLeft, TabOrderId, orderid, Nullable, DataFormat)
    VALUES ('w', 'PO01', 'pu_billdate', N'单据日期', 4, 4, 200, 10, 230, 2, 2, 1, 'yyyy-MM-dd')
    INSERT INTO wms_control_property (model, menuid, FieldName, FieldCaption, FieldType, FieldDataType, ControlWidth, ControlTop, ControlLeft, TabOrderId, orderid, Nullable, DataFormat)
    VALUES ('w', 'PO01', 'pu_supplier', N'供应商', 0, 0, 200, 40, 10, 3, 3, 0, '')
    INSERT INTO wms_control_property (model, menuid, FieldName, FieldCaption, FieldType, FieldDataType, ControlWidth, ControlTop, ControlLeft, TabOrderId, orderid, Nullable, DataFormat)
    VALUES ('w', 'PO01', 'pu_amount', N'金额', 1, 1, 200, 40, 230, 4, 4, 1, '0.00')
    INSERT INTO wms_control_property (model, menuid, FieldName, FieldCaption, FieldType, FieldDataType, ControlWidth, ControlTop, ControlLeft, TabOrderId, orderid, Nullable, DataFormat)
    VALUES ('w', 'PO01', 'pu_remark', N'备注', 0, 0, 420, 70, 10, 5, 5, 1, '')

    -- bill sources of PO01: 0 = pick customers (grid + their contacts), 2 = copy an earlier bill (with its lines)
    INSERT INTO p_systembillsource (typecode, username, sourcetype, sourcekeyfield, sourceresult, formkey, sourcesql, detailsql, isvisible, orderid)
    VALUES ('PO01', N'选择客户', 0, 'id', 'custname', 'S-PO01-1', 'select id,custcode,custname,phone from bas_customer',
        'select * from bas_custcontact where cust_id={id}', 0, 1)
    INSERT INTO p_systembillsource (typecode, username, sourcetype, sourcekeyfield, sourceresult, formkey, sourcesql, detailsql, isvisible, orderid)
    VALUES ('PO01', N'复制单据', 2, 'pu_billdocument_id', 'pu_supplier', 'S-PO01-2', 'select pu_billdocument_id,pu_billdate,pu_supplier,pu_amount from bil_purchase',
        'select pd_goods,pd_qty,pd_price,pd_amount from bil_purchasedetail where pd_billdocument_id=''{pu_billdocument_id}''', 0, 2)
    INSERT INTO p_systembillsourcegrid (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (1, 'S-PO01-1', 'custcode', N'客户编码', 100, 0, 1)
    INSERT INTO p_systembillsourcegrid (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (1, 'S-PO01-1', 'custname', N'客户名称', 160, 0, 2)
    INSERT INTO p_systembillsourcegrid (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (2, 'S-PO01-2', 'pu_billdocument_id', N'单据编号', 140, 0, 1)
    INSERT INTO p_systembillsourcegrid (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (2, 'S-PO01-2', 'pu_supplier', N'供应商', 160, 0, 2)
    INSERT INTO p_systembillsourcedetail (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (1, 'S-PO01-1', 'contactname', N'联系人', 100, 0, 1)
    INSERT INTO p_systembillsourcedetail (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (2, 'S-PO01-2', 'pd_goods', N'物品', 160, 0, 1)
    INSERT INTO p_systembillsourcedetail (sourceid, sourcekey, FieldName, username, width, isVisible, orderid) VALUES (2, 'S-PO01-2', 'pd_qty', N'数量', 80, 0, 2)

    -- the audit window's extra tab of PO01 at both steps (p_systembillauditAttach, GetAuditInfoDetails / GetAuditDetailData)
    INSERT INTO p_systembillauditAttach (typecode, stepcode, formkey, attachname, attachtype, attachsql, unionvalue, unionparentfield, displaymode, isVisible, orderid)
    VALUES ('PO01', 1, 'A-PO01-1', N'采购明细', 0, 'select * from bil_purchasedetail where pd_billdocument_id=''{pu_billdocument_id}''', 'pd_billdocument_id', 'pu_billdocument_id', 0, 0, 1)
    INSERT INTO p_systembillauditAttach (typecode, stepcode, formkey, attachname, attachtype, attachsql, unionvalue, unionparentfield, displaymode, isVisible, orderid)
    VALUES ('PO01', 2, 'A-PO01-2', N'采购明细', 0, 'select * from bil_purchasedetail where pd_billdocument_id=''{pu_billdocument_id}''', 'pd_billdocument_id', 'pu_billdocument_id', 0, 0, 1)
    INSERT INTO p_systembillauditAttachDetail (attachId, fieldname, username, width, isVisible, orderid) VALUES (1, 'pd_goods', N'物品', 160, 0, 1)
    INSERT INTO p_systembillauditAttachDetail (attachId, fieldname, username, width, isVisible, orderid) VALUES (1, 'pd_amount', N'金额', 100, 0, 2)
    INSERT INTO p_systembillauditAttachDetail (attachId, fieldname, username, width, isVisible, orderid) VALUES (2, 'pd_goods', N'物品', 160, 0, 1)
    INSERT INTO p_systembillauditAttachDetail (attachId, fieldname, username, width, isVisible, orderid) VALUES (2, 'pd_amount', N'金额', 100, 0, 2)

    -- bills
    INSERT INTO bil_purchase (pu_billdocument_id, pu_billdate, pu_supplier, pu_amount, pu_remark, pu_operator) VALUES ('PO202601010001', '2026-01-01', N'东方办公用品', 350, N'办公用品', N'管理员')
    INSERT INTO bil_purchasedetail (pd_billdocument_id, pd_goods, pd_qty, pd_price, pd_amount) VALUES ('PO202601010001', N'打印纸', 10, 25, 250)
    INSERT INTO bil_purchasedetail (pd_billdocument_id, pd_goods, pd_qty, pd_price, pd_amount) VALUES ('PO202601010001', N'墨盒', 2, 50, 100)
    INSERT INTO bil_purchase (pu_billdocument_id, pu_billdate, pu_supplier, pu_amount, pu_remark, pu_operator) VALUES ('PO202601020001', '2026-01-02', N'西部五金', 120, '', 'zhangsan')
    INSERT INTO bil_purchasedetail (pd_billdocument_id, pd_goods, pd_qty, pd_price, pd_amount) VALUES ('PO202601020001', N'螺丝刀', 4, 30, 120)
END
GO

-- map areas, a print template, an attachment species
IF NOT EXISTS (SELECT 1 FROM p_area)
BEGIN
    -- P_Area.id is the area code; children share the parent's code prefix (MapImpl.GetAreasToTree: id like '31%')
    INSERT INTO p_area (id, name, parent_id, code, level, short_name, cityname, longitude, latitude, lng, lat) VALUES (310000, N'上海市', 0, '310000', 1, N'上海', N'上海', 121.47, 31.23, 121.47, 31.23)
    INSERT INTO p_area (id, name, parent_id, code, level, short_name, cityname, longitude, latitude, lng, lat) VALUES (310115, N'浦东新区', 310000, '310115', 2, N'浦东', N'上海', 121.54, 31.22, 121.54, 31.22)
    INSERT INTO p_area (id, name, parent_id, code, level, short_name, cityname, longitude, latitude, lng, lat) VALUES (110000, N'北京市', 0, '110000', 1, N'北京', N'北京', 116.40, 39.90, 116.40, 39.90)
    INSERT INTO p_area (id, name, parent_id, code, level, short_name, cityname, longitude, latitude, lng, lat) VALUES (110101, N'东城区', 110000, '110101', 2, N'东城', N'北京', 116.42, 39.93, 116.42, 39.93)
    INSERT INTO p_systemwebprint (tab, printname, content, downloadCount) VALUES ('PO01', N'采购申请单', '{"panels":[]}', 0)
    INSERT INTO bmp_productspeciestab (SpeciesNo, SpeciesName, ParentId, uploadOper, downloadOper, deleteOper, previewOper) VALUES ('0101', N'客户资料', 0, '', '', '', '')
    INSERT INTO bmp_productspeciestab (SpeciesNo, SpeciesName, ParentId, uploadOper, downloadOper, deleteOper, previewOper) VALUES ('0201', N'采购附件', 0, 'zhangsan', '', N'管理员', '')
END
GO

-- context menu of BM01: 0 = SQL action, 1 = stored procedure action (ModuleImpl.GoContextMenuClick; the procedure's
-- parameters are filled in order from dllpar1..dllpar10, the action's {..} names them)
IF OBJECT_ID('p_demo_customerstat') IS NOT NULL DROP PROCEDURE p_demo_customerstat
GO
CREATE PROCEDURE p_demo_customerstat
    @id INT,
    @msg NVARCHAR(2000) OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @n INT
    IF NOT EXISTS (SELECT 1 FROM bas_customer WHERE id = @id)
    BEGIN
        SET @msg = N'客户不存在'
        RETURN 0
    END
    SELECT @n = COUNT(1) FROM bas_custcontact WHERE cust_id = @id
    SET @msg = N'联系人数：' + CAST(@n AS NVARCHAR(20))
    RETURN 1
END
GO
IF NOT EXISTS (SELECT 1 FROM p_systempopupmenu WHERE tab = 'BM01')
BEGIN
    INSERT INTO p_systempopupmenu (tab, formkey, menuname, orderid, actiontype, action, menutype, visible, ifrefresh, beforemsg)
    VALUES ('BM01', 'F-BM01', N'标记重要客户', 1, 0, 'update bas_customer set Remark=N''重要客户'' where id={id}', 0, 0, 1, N'确定标记为重要客户？')
    INSERT INTO p_systempopupmenu (tab, formkey, menuname, orderid, actiontype, action, dllpar1, menutype, visible, ifrefresh)
    VALUES ('BM01', 'F-BM01', N'联系人统计', 2, 1, 'p_demo_customerstat {id}', '{id}', 0, 0, 0)
END
GO

-- saved search schemes, messages, notices, audit comments, desktop items
IF NOT EXISTS (SELECT 1 FROM P_SystemReportProjectTab)
BEGIN
    INSERT INTO P_SystemReportProjectTab (ModuleId, OperatorId, ProjectName, ProjectMode, SearchValue) VALUES ('1', '1', N'上海客户', 1, '{"Phone":"021"}')
    INSERT INTO P_SystemReportProjectTab (ModuleId, OperatorId, ProjectName, ProjectMode, SearchValue) VALUES ('1', '0', N'全部客户', 1, '{}')
    INSERT INTO p_systemmessagetab (NoticeUserID, NoticeUserName, Title, Msg, DllCoid, ReadFlag, DeleteFlag, CreateUserID, CreateUserName)
    VALUES (1, N'管理员', N'采购申请待审', N'采购申请单 PO202601010001 等待审核', 'PO01', 0, 0, 2, 'zhangsan')
    INSERT INTO p_systemmessagetab (NoticeUserID, NoticeUserName, Title, Msg, DllCoid, ReadFlag, DeleteFlag, CreateUserID, CreateUserName)
    VALUES (1, N'管理员', N'新客户', N'新增客户 C002', 'BM01', 0, 0, 3, 'lisi')
    INSERT INTO p_systemNotification_cloud (UserId, messid, DLLCoid, ModuleName, DllFileName, menuid, msg, billdocument_id, stepcode)
    VALUES (1, 'M0001', 'PO01', N'采购申请单', 'Talsanix.PubAccraditation.dll', 2, N'采购申请单 PO202601010001 已提交', 'PO202601010001', 1)
    INSERT INTO P_SystemCheckCommentTab (moduleid, keyValue, stepCode, comment_text, commenttype, operatorid, operatorname)
    VALUES ('PO01', 'PO202601010001', 1, N'请尽快采购', 0, 1, N'管理员')
    INSERT INTO P_SystemCheckCommentTab (moduleid, keyValue, stepCode, comment_text, commenttype, operatorid, operatorname)
    VALUES ('PO01', 'PO202601010001', 1, N'已联系供应商', 0, 2, 'zhangsan')
    INSERT INTO p_systemfirstpagesettab (itemCode, itemTitle, itemType, itemOrder, itemWidth, itemHeight, itemRowNo, enableFlag, enableType, itemDataSource, operatorName)
    VALUES ('todo', N'待办事项', 'grid', 1, 6, 4, 1, 1, -1, 'select * from bil_purchase where isnull(pu_stepover,0)=0', N'管理员')
    INSERT INTO p_systemfirstpagesettab (itemCode, itemTitle, itemType, itemOrder, itemWidth, itemHeight, itemRowNo, enableFlag, enableType, itemDataSource, operatorName)
    VALUES ('customers', N'客户数', 'count', 2, 3, 2, 1, 1, -1, 'select count(1) from bas_customer', N'管理员')
    INSERT INTO p_systemwebprint (tab, printname, content, downloadCount) VALUES ('BM01', N'客户卡片', '{"panels":[]}', 0)
    INSERT INTO P_SystemDllFirstPageTab (dllcoid, itemCode, itemOrder, itemWidth, itemHeight, itemRowNo, enableFlag, deleted, operatorName)
    VALUES ('BM01', 'customers', 1, 3, 2, 1, 1, 0, N'管理员')
    INSERT INTO P_SystemOperFirstPageTab (operatorId, itemCode, itemOrder, itemWidth, itemHeight, itemRowNo, enableFlag, deleted, operatorName)
    VALUES (1, 'todo', 1, 6, 4, 1, 1, 0, N'管理员')
    INSERT INTO p_messagetoollinkdlltab (EmployeeID, LMenuid, Lsubsysid, ObjDll, dllcoid, DllShowCaption, OrderId)
    VALUES (1, 1, 1, 'Talsanix.PubBrower.dll', 'BM01', N'客户档案', 1)
END
GO

-- bill PO202601010001 submitted into its audit flow by the product's own procedure (waits on step 1, zhangsan;
-- p_systemNotification gets zhangsan's message); PO202601020001 and the customers stay drafts.
IF NOT EXISTS (SELECT 1 FROM wms_billflowoper WHERE modid = 'PO01' AND keyvalue = 'PO202601010001')
BEGIN
    DECLARE @msg NVARCHAR(2000)
    EXEC p_billApply 'PO01', 'PO202601010001', 1, N'管理员', '1', @msg OUTPUT
END
GO

-- 模块配置示例
-- BM01: the 联系人 tab is a detail grid with its own columns (p_systemdlltabdetailgrid; with UnionModule it would be the
-- embedded module BM02 without them); search conditions that also hold for an empty (NULL) field, as ReqSearchCondition
-- adds every condition, empty values too; the print SQL of GetPrintInfo / GetWebPrintInfo (p_systemdlltab.PrintSQL).
UPDATE p_systemdlltabdetail SET UnionModule = NULL WHERE tab = 'BM01' AND detailKey = 'BM02'
UPDATE wms_control SET WhereCond = 'and isnull(' + FieldName + ','''') like ''%{value}%''' WHERE formkey = 'C-BM01'
UPDATE p_systemdlltab SET PrintSQL = 'select * from bas_customer where id={id}' WHERE DllCoid = 'BM01' AND PrintSQL IS NULL
GO
-- BM01's card group (GetModuleCardGroup: p_systemCardTab.sourceKey = module formkey, its rows in p_systemCardDetailTab by
-- the group's formkey; rows without colname are the card's lines), the task columns of PO01 and BM01 (GetTaskColumns:
-- stepCode 998 in p_systembillstepgrid / p_systemdlltabflowstepgrid, isVisible 0 = shown), a time event (GetTimeEvent:
-- P_SystemDevHisTab) and a timed view (GetTimeChangeList: BI_TimeChangeList)
IF NOT EXISTS (SELECT 1 FROM p_systemcardtab WHERE sourceKey = 'F-BM01')
BEGIN
    INSERT INTO p_systemcardtab (formkey, sourceKey, maincard, name, groupname, groupvisible, orderid, mxorderid, visible)
    VALUES ('K-BM01', 'F-BM01', 1, N'客户卡片', N'基本信息', 1, 1, 0, 1)
    INSERT INTO p_systemcarddetailtab (sourceKey, colid, rowid, displaytext, fieldWidth, rowheight, fontsize, fbold, visible, orderid)
    VALUES ('K-BM01', 1, 1, '{custname}', 100, 24, 14, 1, 1, 1)
    INSERT INTO p_systemcarddetailtab (sourceKey, colid, rowid, displaytext, fieldWidth, rowheight, fontsize, fbold, visible, orderid)
    VALUES ('K-BM01', 1, 2, N'电话：{phone}', 100, 20, 12, 0, 1, 2)
    INSERT INTO p_systembillstepgrid (typecode, stepcode, FieldName, username, width, orderid, isVisible, dataformat) VALUES ('PO01', 998, 'pu_billdocument_id', N'单据编号', 140, 1, 0, '')
    INSERT INTO p_systembillstepgrid (typecode, stepcode, FieldName, username, width, orderid, isVisible, dataformat) VALUES ('PO01', 998, 'pu_supplier', N'供应商', 160, 2, 0, '')
    INSERT INTO p_systembillstepgrid (typecode, stepcode, FieldName, username, width, orderid, isVisible, dataformat) VALUES ('PO01', 998, 'pu_amount', N'金额', 100, 3, 0, '0.00')
    INSERT INTO p_systemdlltabflowstepgrid (typecode, stepcode, FieldName, username, width, orderid, isVisible, dataformat) VALUES ('BM01', 998, 'CustCode', N'客户编码', 100, 1, 0, '')
    INSERT INTO p_systemdlltabflowstepgrid (typecode, stepcode, FieldName, username, width, orderid, isVisible, dataformat) VALUES ('BM01', 998, 'CustName', N'客户名称', 160, 2, 0, '')
    INSERT INTO P_SystemDevHisTab (EmployeeId, devid, devname, logindate) VALUES (1, 'V1.0', N'系统上线', '2026-01-01')
    INSERT INTO BI_TimeChangeList (dllcoid, loadDll, title, desp, showTime, showMode, refreshTime)
    VALUES ('BM01', 'Talsanix.PubBrower.dll', N'客户档案', N'客户数', 10, 0, 60)
END
GO

-- 审核通知人
-- PO01 第 2 步 (经理审批) 的知会人 zhangsan: 单据到这一步时记入 wms_billflowcomfirm, 由 SeeOneAuditMsg 确认
UPDATE p_systembillflowtypestep SET comfirmOper = 'zhangsan' WHERE typecode = 'PO01' AND stepcode = 2
GO

-- 附件模块
-- attachment folders: BM01 (p_systemdlltab.dirid 1) and PO01 (p_systembilltype.dirId 2) under Attachment (3); each record's
-- folder (DataImpl.GetAlbumDirId, PID = record id) is made under its module's; BM01's attachment module 联系人 (BM02)
IF NOT EXISTS (SELECT 1 FROM p_fm_directorytab)
BEGIN
    INSERT INTO p_fm_directorytab (PID, ParentId, sName, dllcoid) VALUES ('BM01', 3, 'BM01', 'BM01')
    INSERT INTO p_fm_directorytab (PID, ParentId, sName, dllcoid) VALUES ('PO01', 3, 'PO01', 'PO01')
    INSERT INTO p_fm_directorytab (PID, ParentId, sName, dllcoid) VALUES (NULL, 0, 'Attachment', NULL)
END
IF NOT EXISTS (SELECT 1 FROM p_systemdlltabattach WHERE tab = 'BM01')
    INSERT INTO p_systemdlltabattach (tab, attachname, attachType, unionmodule, unionvalue, orderid, isVisible) VALUES ('BM01', N'联系人', 1, 'BM02', 'cust_id', 1, 0)
GO

-- 审核窗口的明细页
-- BM01 第 1 步 (部门审核) 的审核窗口显示 联系人 明细 (p_systemdlltabdetail 的 detailKey BM02), 可改 contactname
IF NOT EXISTS (SELECT 1 FROM p_systemdlltabdetailflowtab WHERE typecode = 'BM01')
    INSERT INTO p_systemdlltabdetailflowtab (typecode, stepcode, detailKey, detailName, modifyFields) VALUES ('BM01', 1, 'BM02', N'联系人', 'contactname')
GO
