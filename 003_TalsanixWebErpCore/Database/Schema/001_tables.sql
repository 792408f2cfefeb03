-- Talsanix ERP: the product's database tables (SQL Server T-SQL).
-- The columns are the ones the code reads and writes (003 DataImpl/ModuleImpl/UpdateImpl/PublicUtilImpl/FileImpl/Attc/MapImpl,
-- 002 LoggerHandler, 004 DbTemplate); keys and identity columns the code relies on; defaults for columns its inserts leave out.
-- 001's api tables (p_systemEventApi*) are created by 001's own UpdateImpl; BI2 tables by Database/BI2.
-- Left out on purpose: the optional extension tables p_systemFlowExOper / p_baseflowOperex / wms_billflowOperex
-- (the code switches to them only when they exist).
-- Applied batch by batch (split on GO lines); every batch may run again on an existing database.

IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_SystemTab' AND xtype='U')
CREATE TABLE [dbo].[p_SystemTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ClientCode] nvarchar(200) NULL,
    [ClientName] nvarchar(200) NULL,
    [ClientEnName] nvarchar(200) NULL,
    [WebClientName] nvarchar(200) NULL,
    [WebClientEnName] nvarchar(200) NULL,
    [ClientLogName] nvarchar(200) NULL,
    [Copyright] nvarchar(200) NULL,
    [OAUrl] nvarchar(200) NULL,
    [localOAUrl] nvarchar(200) NULL,
    [AttcPath] nvarchar(2000) NULL,
    [serverattachpath] nvarchar(2000) NULL,
    [downloadAddress] nvarchar(1000) NULL,
    [WebVersion] varchar(100) NULL,
    [DataVersion] varchar(100) NULL,
    [AuditChangeRecord] int NULL DEFAULT 0,
    [minioattachprefix] nvarchar(500) NULL,
    [mes_address_change] int NULL,
    [JPushAppKey] nvarchar(200) NULL,
    [JPushMaster_Secret] nvarchar(200) NULL,
    [ADLogin] int NULL DEFAULT 0,
    [ADPath] nvarchar(200) NULL,
    [ADUser] nvarchar(200) NULL,
    [ADPwd] nvarchar(200) NULL,
    [emaurl] nvarchar(200) NULL,
    [displayWatermark] int NULL,
    [watermarkContent] nvarchar(max) NULL,
    [MrpTabPageType] int NULL,
    [collectDataPwd] nvarchar(200) NULL,
    [MobileDevOnly] int NULL,
    [MultMobileDev] int NULL,
    [sbsh] nvarchar(200) NULL,
    [DefaultServerId] int NULL,
    [mrpType] int NULL,
    [checkIsMulitAuditset] bit NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_subsystemtab' AND xtype='U')
CREATE TABLE [dbo].[p_subsystemtab] (
    [SubSysId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubSysName] nvarchar(200) NULL,
    [subsystip] nvarchar(200) NULL,
    [orderid] int NULL,
    [UseEd] int NULL DEFAULT 1,
    [visible] int NULL DEFAULT 0,
    [webshow] int NULL DEFAULT 1,
    [icon] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_formmenuconfigtab' AND xtype='U')
CREATE TABLE [dbo].[p_formmenuconfigtab] (
    [MenuId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubSysId] int NULL,
    [ParentId] int NULL,
    [MenuCaption] nvarchar(200) NULL,
    [MenuStruct] nvarchar(200) NULL,
    [GroupCaption] nvarchar(200) NULL,
    [UrlParams] nvarchar(200) NULL,
    [PurviewId] nvarchar(200) NULL,
    [DllFileName] nvarchar(200) NULL,
    [DllFileName1] nvarchar(200) NULL,
    [DllFileUrl] nvarchar(200) NULL,
    [TargetMode] int NULL DEFAULT 0,
    [UseFlag] int NULL DEFAULT 1,
    [OrderId] int NULL,
    [SeriesId] int NULL,
    [serverId] int NULL,
    [MenuMode_Mobile] int NULL,
    [billFlag] int NULL,
    [BillSourceIds] nvarchar(200) NULL,
    [level] int NULL,
    [menuimg] nvarchar(200) NULL,
    [MenuIcon] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_employeetab' AND xtype='U')
CREATE TABLE [dbo].[p_employeetab] (
    [EmployeeId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [EmployeeName] nvarchar(200) NULL,
    [LoginAccount] nvarchar(200) NULL,
    [Password] nvarchar(200) NULL,
    [DepartmentId] int NULL,
    [SpeciesNo] nvarchar(200) NULL,
    [Sign] int NULL DEFAULT 0,
    [UseFlag] int NULL DEFAULT 1,
    [webbmp] nvarchar(200) NULL,
    [openid_weixin] nvarchar(200) NULL,
    [company_code_weixin] nvarchar(200) NULL,
    [company_name_weixin] nvarchar(200) NULL,
    [p_emp_AttendanceTime] int NULL,
    [kqserverid] int NULL,
    [AppIndex] nvarchar(200) NULL,
    [GTClientId] nvarchar(200) NULL,
    [CTClientInfo] nvarchar(1000) NULL,
    [AppVer] nvarchar(200) NULL,
    [OsLastLoginDate] datetime NULL,
    [LoginOsModel] nvarchar(200) NULL,
    [p_emp_PwdErrNum] int NULL DEFAULT 0,
    [p_emp_PwdLocked] int NULL DEFAULT 0,
    [p_emp_PwdLockDate] datetime NULL,
    [p_emp_Phone] nvarchar(200) NULL,
    [p_emp_No] nvarchar(200) NULL,
    [p_emp_LoginType] int NULL,
    [p_emp_ClientId] int NULL,
    [PurviewStr] nvarchar(max) NULL,
    [EMail] nvarchar(200) NULL,
    [Mobile] nvarchar(200) NULL,
    [PositionId] int NULL,
    [jobNumber] nvarchar(200) NULL,
    [department] nvarchar(200) NULL,
    [OperView] nvarchar(max) NULL,
    [RedView] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_employeespectab' AND xtype='U')
CREATE TABLE [dbo].[p_employeespectab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [speciesno] nvarchar(200) NULL,
    [speciesname] nvarchar(200) NULL,
    [parentid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_departmenttab' AND xtype='U')
CREATE TABLE [dbo].[p_departmenttab] (
    [departmentid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [departmentname] nvarchar(200) NULL,
    [speciesno] nvarchar(200) NULL,
    [parentid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltab' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltab] (
    [dllid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DllCoid] varchar(50) NULL,
    [MenuCode] varchar(50) NULL,
    [ToolsName] nvarchar(200) NULL,
    [TableName] nvarchar(200) NULL,
    [SQL] nvarchar(max) NULL,
    [formkey] varchar(100) NULL,
    [dlltype] int NULL,
    [IsBase] int NULL DEFAULT 1,
    [ModType] int NULL,
    [IsReport] int NULL,
    [ReportFlag] int NULL,
    [BmpSpec] nvarchar(200) NULL,
    [dirid] int NULL,
    [condkey] nvarchar(200) NULL,
    [pagerflag] int NULL DEFAULT 1,
    [pagesize] int NULL,
    [selectLeaf] int NULL,
    [EditFlag] int NULL,
    [UnionBillCode] nvarchar(200) NULL,
    [apiDataNode] nvarchar(200) NULL,
    [apiSuccNode] nvarchar(200) NULL,
    [apiSuccVal] nvarchar(200) NULL,
    [MenuType] int NULL,
    [AddCond] nvarchar(2000) NULL,
    [UpdateCond] nvarchar(2000) NULL,
    [DeleteCond] nvarchar(2000) NULL,
    [ApplyCond] nvarchar(2000) NULL,
    [CopyCond] nvarchar(2000) NULL,
    [AddFlag] int NULL DEFAULT 1,
    [SaveFlag] int NULL DEFAULT 1,
    [DeleteFlag] int NULL DEFAULT 1,
    [BatchDownloadFlag] int NULL,
    [searchable] int NULL DEFAULT 1,
    [SaveApplyFlag] int NULL,
    [saveCaption] nvarchar(200) NULL,
    [addCaption] nvarchar(200) NULL,
    [modifyCaption] nvarchar(200) NULL,
    [applyCaption] nvarchar(200) NULL,
    [delCaption] nvarchar(200) NULL,
    [PrintFile] nvarchar(200) NULL,
    [PrintType] int NULL,
    [PrintSQL] nvarchar(max) NULL,
    [PrintSQL2] nvarchar(max) NULL,
    [PrintSQL3] nvarchar(max) NULL,
    [LeftWidth] int NULL,
    [TopHeight] int NULL,
    [pWidth] int NULL,
    [pHeight] int NULL,
    [winWidth] int NULL,
    [winHeight] int NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [addmodid] nvarchar(200) NULL,
    [CloseAfterModify] int NULL,
    [closeAfterAdd] int NULL,
    [saveAfterNew] int NULL,
    [disableDetail] int NULL,
    [scanMode] int NULL,
    [scanNoRepet] int NULL,
    [ScanUnique] int NULL,
    [scanChar] nvarchar(200) NULL,
    [scanFields] nvarchar(max) NULL,
    [DisMobileCard] int NULL,
    [bottomHeight] int NULL,
    [detailPageAlign] int NULL,
    [appAutoSave] int NULL,
    [MultCheck] int NULL,
    [RefreshAll] int NULL,
    [appPrint] int NULL,
    [appPrintType] int NULL,
    [scanReadOnly] int NULL,
    [appFastScan] int NULL,
    [batchSave] bit NULL,
    [addHintMSG] nvarchar(max) NULL,
    [hintMsg] nvarchar(max) NULL,
    [attcField1] nvarchar(200) NULL,
    [attcField2] nvarchar(200) NULL,
    [attcField3] nvarchar(200) NULL,
    [popupWidth] int NULL,
    [BackSelected] int NULL,
    [disAppFastAudit] int NULL,
    [RefreshTheInterface] int NULL,
    [RefreshInterval] int NULL,
    [tasksql] nvarchar(max) NULL,
    [taskSQLYB] nvarchar(max) NULL,
    [taskSQLFQ] nvarchar(max) NULL,
    [taskSQLCS] nvarchar(max) NULL,
    [CountSql] nvarchar(max) NULL,
    [WebCardTpl] nvarchar(max) NULL,
    [bmpSpecIsMJ] int NULL,
    [printflag] int NULL,
    [CsHasDefultSearch] int NULL,
    [gridobjcheck] int NULL,
    [noDataMsg] nvarchar(max) NULL,
    [bmpSourceType] int NULL,
    [newVer] int NULL DEFAULT 1,
    [newWFVer] int NULL,
    [editType] int NULL,
    [cellTplflag] int NULL,
    [attatchModifyCond] nvarchar(2000) NULL,
    [bmptype] int NULL,
    [attatchInfoWidth] int NULL,
    [MuitlAuditFlag] int NULL,
    [LocationImg] nvarchar(200) NULL,
    [saveapplyenabled] int NULL,
    [addcopyenabled] int NULL,
    [bs_adddllname] nvarchar(200) NULL,
    [displayRows] int NULL,
    [BSRowHeight] int NULL,
    [defaultShowSearch] int NULL,
    [TreeClickSchemeSql] nvarchar(max) NULL,
    [sqldt1] nvarchar(max) NULL,
    [MenuPrefix] varchar(20) NULL,
    [OverBackCond] nvarchar(2000) NULL,
    [OverBackSql] nvarchar(max) NULL,
    [OverBackKey] nvarchar(200) NULL,
    [OverBackOper] nvarchar(2000) NULL,
    [IdField] nvarchar(200) NULL,
    [CusAddTpl] nvarchar(max) NULL,
    [AuditWidth] int NULL,
    [AuditHeight] int NULL,
    [ApplyComfirm] int NULL,
    [printsql1] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembilltype' AND xtype='U')
CREATE TABLE [dbo].[p_systembilltype] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typeCode] varchar(50) NULL,
    [typename] nvarchar(200) NULL,
    [MenuCode] varchar(50) NULL,
    [DllCoid] varchar(50) NULL,
    [formkey] varchar(100) NULL,
    [MasterTable] nvarchar(200) NULL,
    [MasterSql] nvarchar(max) NULL,
    [DetailTable] nvarchar(200) NULL,
    [DetailSQL] nvarchar(max) NULL,
    [MenuPrefix] varchar(20) NULL,
    [IdField] nvarchar(200) NULL,
    [billHeight] int NULL,
    [modifyCond] nvarchar(2000) NULL,
    [billModuleFile] nvarchar(200) NULL,
    [billPrintType] int NULL,
    [billPrintSQL] nvarchar(max) NULL,
    [billPrintSQL1] nvarchar(max) NULL,
    [billPrintSQL2] nvarchar(max) NULL,
    [dirId] int NULL,
    [bmpSpec] nvarchar(200) NULL,
    [redbill] int NULL,
    [canCopy] int NULL,
    [OverBackCond] nvarchar(2000) NULL,
    [OverBackSql] nvarchar(max) NULL,
    [OverBackKey] nvarchar(200) NULL,
    [OverBackOper] nvarchar(2000) NULL,
    [PrintCond] nvarchar(2000) NULL,
    [applyComfirm] int NULL,
    [BackSelected] int NULL,
    [canImport] int NULL,
    [canExport] int NULL,
    [bhasdetail] int NULL DEFAULT 1,
    [addEmptyRow] int NULL,
    [dllfilename] nvarchar(200) NULL,
    [tasksql] nvarchar(max) NULL,
    [taskSQLYB] nvarchar(max) NULL,
    [taskSQLFQ] nvarchar(max) NULL,
    [taskSQLCS] nvarchar(max) NULL,
    [CountSql] nvarchar(max) NULL,
    [WebCardTpl] nvarchar(max) NULL,
    [MuitlAuditFlag] int NULL,
    [defaultShowSearch] int NULL,
    [attcField1] nvarchar(200) NULL,
    [attcField2] nvarchar(200) NULL,
    [attcField3] nvarchar(200) NULL,
    [rowHeight] int NULL,
    [PopupUnionCode] nvarchar(200) NULL,
    [bs_adddllname] nvarchar(200) NULL,
    [bmpSourceType] int NULL,
    [attatchModifyCond] nvarchar(2000) NULL,
    [newver] int NULL DEFAULT 1,
    [newWFVer] int NULL,
    [attatchInfoWidth] int NULL,
    [bmptype] int NULL,
    [billSeq] nvarchar(200) NULL,
    [BillNoPrefix] nvarchar(200) NULL,
    [BillNoLength] int NULL DEFAULT 4,
    [BillNoField] nvarchar(200) NULL,
    [detailprefix] varchar(20) NULL,
    [EmptyDetailFlag] int NULL DEFAULT 0,
    [BillFlag] int NULL DEFAULT 0,
    [ComfirmFlag] int NULL,
    [AddCond] nvarchar(2000) NULL,
    [UpdateCond] nvarchar(2000) NULL,
    [DeleteCond] nvarchar(2000) NULL,
    [ApplyCond] nvarchar(2000) NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemtables' AND xtype='U')
CREATE TABLE [dbo].[p_systemtables] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [table_name] nvarchar(200) NULL,
    [column_prefix] nvarchar(200) NULL,
    [typeCode] nvarchar(200) NULL
)
GO

-- field definitions (Field/Column entities read these rows)
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwordbooktab' AND xtype='U')
CREATE TABLE [dbo].[p_systemwordbooktab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] varchar(100) NULL,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [username1] nvarchar(200) NULL,
    [userenname] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [FieldType] int NULL,
    [FieldDataType] nvarchar(200) NULL,
    [DataFormat] nvarchar(200) NULL,
    [FontColor] nvarchar(200) NULL,
    [FontSize] int NULL,
    [TitleColor] nvarchar(200) NULL,
    [width] int NULL,
    [height] int NULL,
    [ControlWidth] int NULL,
    [ControlHeight] int NULL,
    [ControlTop] int NULL,
    [ControlLeft] int NULL,
    [TabOrderId] int NULL,
    [OrderId] int NULL,
    [visible] int NULL DEFAULT 1,
    [isVisible] int NULL DEFAULT 0,
    [vislble] int NULL,
    [vislble5] int NULL,
    [Nullable] int NULL DEFAULT 1,
    [edited] int NULL DEFAULT 0,
    [Edit] int NULL,
    [Disabled] int NULL,
    [Disabled2] int NULL,
    [disableCond] nvarchar(1000) NULL,
    [disableType] int NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [defaultdate] nvarchar(200) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [fieldsqlid] nvarchar(200) NULL,
    [fieldsqlname] nvarchar(200) NULL,
    [fieldsqlTag] nvarchar(200) NULL,
    [UnionField] nvarchar(200) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [WhereCond] nvarchar(2000) NULL,
    [lookupSql] nvarchar(max) NULL,
    [lookupKeyField] nvarchar(200) NULL,
    [lookupResult] nvarchar(200) NULL,
    [lookupWidth] int NULL,
    [lookupFieldsWidth] nvarchar(200) NULL,
    [unionValue] nvarchar(200) NULL,
    [unionFields] nvarchar(max) NULL,
    [CalcExpress] nvarchar(1000) NULL,
    [calcExpr] nvarchar(1000) NULL,
    [CalcOrderId] int NULL,
    [calcOrder] int NULL,
    [isSum] int NULL,
    [SumCond] nvarchar(max) NULL,
    [SumText] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [BandField] nvarchar(200) NULL,
    [BandTitle] nvarchar(200) NULL,
    [BandFields] nvarchar(max) NULL,
    [HintText] nvarchar(max) NULL,
    [HintColor] nvarchar(200) NULL,
    [InputHintText] nvarchar(max) NULL,
    [limitLen] int NULL,
    [frozenFlag] int NULL,
    [fieldDbType] nvarchar(200) NULL,
    [addModuleId] nvarchar(200) NULL,
    [AddModuleSpec] nvarchar(200) NULL,
    [IsAddControl] int NULL,
    [PurviewWidth] int NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [privilegeView] nvarchar(max) NULL,
    [privilegeOper] nvarchar(max) NULL,
    [labelWidth] int NULL,
    [labelAlign] int NULL,
    [dataAlign] int NULL,
    [highlightFColor] nvarchar(200) NULL,
    [highlightBColor] nvarchar(200) NULL,
    [highlightBold] int NULL,
    [doNotSpelling] int NULL DEFAULT 0,
    [ScanAfterEmpty] int NULL,
    [scanAble] int NULL,
    [resultFields] varchar(2000) NULL,
    [bmptype] int NULL,
    [bmpsource] nvarchar(200) NULL,
    [tm_tagid] int NULL,
    [tagid] int NULL,
    [TM_HeadString] nvarchar(200) NULL,
    [cancopy] int NULL,
    [fieldkey] nvarchar(200) NULL,
    [ifmerge] int NULL,
    [mobile_field] nvarchar(200) NULL,
    [mobile_fontsize] int NULL,
    [mobile_color] nvarchar(200) NULL,
    [mobile_order] int NULL,
    [ShowMobile] int NULL,
    [ShowMobile1] int NULL,
    [bs_field] nvarchar(200) NULL,
    [bs_color] nvarchar(200) NULL,
    [bs_fontsize] int NULL,
    [bs_order] int NULL,
    [addVisible] int NULL DEFAULT 0,
    [ftype] nvarchar(200) NULL,
    [bcolor] nvarchar(200) NULL,
    [FColor] nvarchar(200) NULL,
    [bold] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillinfo' AND xtype='U')
CREATE TABLE [dbo].[p_systembillinfo] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typeCode] varchar(50) NULL,
    [privilegeView] nvarchar(max) NULL,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [FieldType] int NULL,
    [fieldtypeid] int NULL,
    [DataFormat] nvarchar(200) NULL,
    [FontColor] nvarchar(200) NULL,
    [FontSize] int NULL,
    [TitleColor] nvarchar(200) NULL,
    [width] int NULL,
    [ControlWidth] int NULL,
    [ControlHeight] int NULL,
    [ControlTop] int NULL,
    [ControlLeft] int NULL,
    [TabOrderId] int NULL,
    [OrderId] int NULL,
    [visible] int NULL DEFAULT 1,
    [isVisible] int NULL DEFAULT 0,
    [Nullable] int NULL DEFAULT 1,
    [edited] int NULL DEFAULT 0,
    [Edit] int NULL,
    [Disabled] int NULL,
    [Disabled2] int NULL,
    [disableCond] nvarchar(1000) NULL,
    [disableType] int NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [UnionField] nvarchar(200) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [WhereCond] nvarchar(2000) NULL,
    [lookupSql] nvarchar(max) NULL,
    [lookupKeyField] nvarchar(200) NULL,
    [lookupResult] nvarchar(200) NULL,
    [unionValue] nvarchar(200) NULL,
    [unionFields] nvarchar(max) NULL,
    [CalcExpress] nvarchar(1000) NULL,
    [calcExpr] nvarchar(1000) NULL,
    [CalcOrderId] int NULL,
    [calcOrder] int NULL,
    [isSum] int NULL,
    [SumCond] nvarchar(max) NULL,
    [SumText] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [BandField] nvarchar(200) NULL,
    [BandTitle] nvarchar(200) NULL,
    [HintText] nvarchar(max) NULL,
    [HintColor] nvarchar(200) NULL,
    [InputHintText] nvarchar(max) NULL,
    [limitLen] int NULL,
    [addModuleId] nvarchar(200) NULL,
    [AddModuleSpec] nvarchar(200) NULL,
    [IsAddControl] int NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [privilegeOper] nvarchar(max) NULL,
    [labelWidth] int NULL,
    [labelAlign] int NULL,
    [dataAlign] int NULL,
    [highlightFColor] nvarchar(200) NULL,
    [highlightBColor] nvarchar(200) NULL,
    [highlightBold] int NULL,
    [doNotSpelling] int NULL DEFAULT 0,
    [resultFields] varchar(2000) NULL,
    [ShowMobile] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembilldetail' AND xtype='U')
CREATE TABLE [dbo].[p_systembilldetail] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [privilegeView] nvarchar(max) NULL,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [FieldType] int NULL,
    [fieldTypeId] int NULL,
    [DataFormat] nvarchar(200) NULL,
    [FontColor] nvarchar(200) NULL,
    [FontSize] int NULL,
    [fontName] nvarchar(200) NULL,
    [width] int NULL,
    [ControlWidth] int NULL,
    [TabOrderId] int NULL,
    [orderid] int NULL,
    [visible] int NULL DEFAULT 1,
    [isvisible] int NULL DEFAULT 0,
    [Nullable] int NULL DEFAULT 1,
    [edited] int NULL DEFAULT 0,
    [Disabled] int NULL,
    [Disabled2] int NULL,
    [disableCond] nvarchar(1000) NULL,
    [disableType] int NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [UnionField] nvarchar(200) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [WhereCond] nvarchar(2000) NULL,
    [lookupSql] nvarchar(max) NULL,
    [lookupKeyField] nvarchar(200) NULL,
    [lookupResult] nvarchar(200) NULL,
    [unionValue] nvarchar(200) NULL,
    [unionFields] nvarchar(max) NULL,
    [CalcExpress] nvarchar(1000) NULL,
    [calcExpr] nvarchar(1000) NULL,
    [CalcOrderId] int NULL,
    [calcOrder] int NULL,
    [isSum] int NULL,
    [SumCond] nvarchar(max) NULL,
    [SumText] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [BandField] nvarchar(200) NULL,
    [bandTitle] nvarchar(200) NULL,
    [bandFields] nvarchar(max) NULL,
    [HintText] nvarchar(max) NULL,
    [InputHintText] nvarchar(max) NULL,
    [addmoduleid] nvarchar(200) NULL,
    [AddModuleSpec] nvarchar(200) NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [labelWidth] int NULL,
    [labelAlign] int NULL DEFAULT 0,
    [dataAlign] int NULL DEFAULT 0,
    [dataAlignment] int NULL DEFAULT 0,
    [doNotSpelling] int NULL DEFAULT 0,
    [resultFields] varchar(2000) NULL,
    [frozenFlag] int NULL,
    [ShowMobile] int NULL
)
GO

-- detail grids of a base module
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabdetail' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabdetail] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] varchar(50) NULL,
    [tabKey] varchar(100) NULL,
    [detailName] nvarchar(100) NULL,
    [detailSQL] nvarchar(max) NULL,
    [detailType] int NULL DEFAULT 0,
    [autoRefresh] int NULL,
    [UnionModule] varchar(50) NULL,
    [unionValue] nvarchar(200) NULL,
    [DllCoid] varchar(50) NULL,
    [formkey] varchar(100) NULL,
    [detailKey] nvarchar(200) NULL,
    [title] nvarchar(200) NULL,
    [attachname] nvarchar(200) NULL,
    [UnionKey] nvarchar(200) NULL,
    [UnionMenuCode] nvarchar(200) NULL,
    [UnionField] nvarchar(200) NULL,
    [unionparentfield] nvarchar(200) NULL,
    [unionCond] nvarchar(2000) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [Refresh] bit NULL,
    [displayrows] int NULL,
    [sql] nvarchar(max) NULL,
    [TableName] nvarchar(200) NULL,
    [IdField] nvarchar(200) NULL,
    [orderid] int NULL DEFAULT 0,
    [isVisible] int NULL DEFAULT 0,
    [visibleCond] nvarchar(1000) NULL,
    [fieldCond] nvarchar(1000) NULL,
    [disableField] nvarchar(1000) NULL,
    [fieldCond1] nvarchar(1000) NULL,
    [disableField1] nvarchar(1000) NULL,
    [fieldCond2] nvarchar(1000) NULL,
    [disableField2] nvarchar(1000) NULL,
    [operUsers] nvarchar(2000) NULL,
    [library] nvarchar(200) NULL,
    [addVisible] int NULL,
    [displayMode] int NULL,
    [gridDetailCheck] int NULL,
    [addShowMode] int NULL,
    [bandHeight] int NULL,
    [bandWidth] int NULL,
    [hidemobile] int NULL DEFAULT 0,
    [AddFlag] int NULL DEFAULT 1,
    [DeleteFlag] int NULL DEFAULT 1,
    [EditFlag] int NULL DEFAULT 1,
    [height] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabdetailgrid' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabdetailgrid] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [detailId] int NULL,
    [formkey] varchar(100) NULL,
    [detailKey] varchar(100) NULL,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [FieldType] int NULL,
    [DataFormat] nvarchar(200) NULL,
    [width] int NULL,
    [orderid] int NULL,
    [isVisible] int NULL DEFAULT 0,
    [Nullable] int NULL DEFAULT 1,
    [edited] int NULL DEFAULT 0,
    [isSum] int NULL,
    [SumCond] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [calcExpr] nvarchar(1000) NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [dataAlign] int NULL,
    [frozenFlag] int NULL,
    [TM_tagID] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabattach' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabattach] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] varchar(50) NULL,
    [attachname] nvarchar(200) NULL,
    [attachType] int NULL,
    [attachIMG] nvarchar(200) NULL,
    [unionmodule] nvarchar(200) NULL,
    [unionvalue] nvarchar(200) NULL,
    [unionCond] nvarchar(2000) NULL,
    [library] nvarchar(200) NULL,
    [params] nvarchar(200) NULL,
    [orderid] int NULL,
    [isVisible] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabdetailflowtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabdetailflowtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [stepcode] int NULL,
    [detailKey] nvarchar(200) NULL,
    [detailName] nvarchar(200) NULL,
    [modifyFields] nvarchar(2000) NULL,
    [isvisible] int NULL DEFAULT 0,
    [displayMode] int NULL DEFAULT 0,
    [addShowMode] int NULL DEFAULT 0,
    [hintMsg] varchar(2000) NULL,
    [eventType] varchar(20) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwordbookgrid' AND xtype='U')
CREATE TABLE [dbo].[p_systemwordbookgrid] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [FieldName] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [width] int NULL,
    [visible] int NULL DEFAULT 0,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwordbookcolor' AND xtype='U')
CREATE TABLE [dbo].[p_systemwordbookcolor] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [FieldName] nvarchar(200) NULL,
    [fontsize] int NULL,
    [color] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcontrollocation' AND xtype='U')
CREATE TABLE [dbo].[p_systemcontrollocation] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formKey] nvarchar(200) NULL,
    [FieldName] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [fieldTypeId] int NULL,
    [width] int NULL,
    [height] int NULL,
    [controlWidth] int NULL,
    [controlHeight] int NULL,
    [controlLeft] int NULL,
    [controlTop] int NULL,
    [mobile_fontsize] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcontrolparent' AND xtype='U')
CREATE TABLE [dbo].[p_systemcontrolparent] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [pageWidth] int NULL,
    [pageHeight] int NULL,
    [parentWidth] int NULL,
    [parentHeight] int NULL,
    [direction] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_formcolumnattributetab' AND xtype='U')
CREATE TABLE [dbo].[p_formcolumnattributetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [furmkey] nvarchar(200) NULL,
    [userId] int NULL,
    [name] nvarchar(200) NULL,
    [colname] nvarchar(200) NULL,
    [width] int NULL,
    [AllowAdd] int NULL,
    [AllowModify] int NULL,
    [GroupTitle] nvarchar(200) NULL,
    [OrderBy] nvarchar(200) NULL,
    [IsFilter] int NULL,
    [sql] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcmptab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcmptab] (
    [cmpid] int NULL,
    [FormKey] nvarchar(200) NULL,
    [TabName] nvarchar(200) NULL,
    [Style] nvarchar(200) NULL,
    [ControlID] varchar(100) NULL,
    [dtlCButtonClick] nvarchar(max) NULL,
    [dtlsqljson] nvarchar(max) NULL,
    [styleid] int NULL,
    [IsVisible] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemformidtoidenttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemformidtoidenttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modulename] nvarchar(200) NULL,
    [fieldname] nvarchar(200) NULL,
    [specname] nvarchar(200) NULL,
    [Sql] nvarchar(max) NULL,
    [defaultvalue] nvarchar(200) NULL,
    [whereson] nvarchar(200) NULL,
    [ispowersql] int NULL,
    [moduleid] varchar(50) NULL,
    [DefaultSql] nvarchar(max) NULL,
    [OnPowerSql] nvarchar(max) NULL,
    [AllowTotal] int NULL,
    [QueryName] nvarchar(200) NULL,
    [alias] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemaddgroup' AND xtype='U')
CREATE TABLE [dbo].[p_systemaddgroup] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [groupName] nvarchar(200) NULL,
    [orderid] int NULL,
    [fields] nvarchar(2000) NULL,
    [isexpand] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemclientcondtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemclientcondtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [condition] nvarchar(2000) NULL,
    [hintmsg] nvarchar(1000) NULL,
    [orderid] int NULL,
    [disableflag] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemsearchtexttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemsearchtexttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [keyvalue] nvarchar(200) NULL,
    [src_modid] varchar(50) NULL,
    [src_modtitle] nvarchar(200) NULL,
    [target_modid] varchar(50) NULL,
    [target_modtitle] nvarchar(200) NULL,
    [target_dllname] nvarchar(200) NULL,
    [key_fieldname] nvarchar(200) NULL,
    [key_fieldcnname] nvarchar(200) NULL,
    [key_context] nvarchar(1000) NULL,
    [operatedate] datetime NULL DEFAULT getdate(),
    [operatorname] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcolumnsstyletab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcolumnsstyletab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modulename] nvarchar(200) NULL,
    [tablename] nvarchar(200) NULL,
    [cols] nvarchar(2000) NULL,
    [userid] int NULL,
    [name] nvarchar(200) NULL,
    [colname] nvarchar(200) NULL,
    [alias] nvarchar(200) NULL,
    [width] int NULL,
    [hide] int NULL,
    [ordernum] int NULL,
    [ifsum] int NULL,
    [isforbidden] int NULL,
    [displayformat] nvarchar(200) NULL,
    [fontstyle] nvarchar(200) NULL,
    [fontsize] int NULL,
    [fontcolor] nvarchar(200) NULL,
    [forecolor] nvarchar(200) NULL,
    [horizontalalign] int NULL,
    [verticalalign] int NULL,
    [font] nvarchar(200) NULL,
    [align] int NULL,
    [textformat] int NULL,
    [controltype] int NULL,
    [ColMinWidth] int NULL,
    [ShowTotal] int NULL,
    [AllowExport] int NULL,
    [AllowModify] int NULL,
    [AllowAdd] int NULL,
    [AllowTotal] int NULL,
    [GroupTitle] nvarchar(200) NULL,
    [MaxLength] int NULL,
    [OrderBy] nvarchar(200) NULL,
    [IsFilter] int NULL,
    [istoexcel] int NULL DEFAULT 0,
    [DefaultValue] nvarchar(200) NULL,
    [BelongToGrid] int NULL,
    [masterField] nvarchar(200) NULL,
    [detialDataField] nvarchar(200) NULL,
    [masterFieldValueFrom] nvarchar(200) NULL,
    [JSControl] nvarchar(200) NULL,
    [DataControl] nvarchar(200) NULL,
    [specName] nvarchar(200) NULL,
    [sort] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcolumnstyletab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcolumnstyletab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modulename] nvarchar(200) NULL,
    [colname] nvarchar(200) NULL,
    [alias] nvarchar(200) NULL,
    [IsFilter] int NULL,
    [style] nvarchar(200) NULL,
    [cond] nvarchar(1000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmobilestyletab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmobilestyletab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ModuleName] nvarchar(200) NULL,
    [colname] nvarchar(200) NULL,
    [alias] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemgridconfigtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemgridconfigtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [fieldname] nvarchar(200) NULL,
    [operatorid] int NULL,
    [userName] nvarchar(200) NULL,
    [fieldwidth] int NULL,
    [isvisible] int NULL,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systempopupmenu' AND xtype='U')
CREATE TABLE [dbo].[p_systempopupmenu] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] varchar(100) NULL,
    [tab] nvarchar(200) NULL,
    [menuname] nvarchar(200) NULL,
    [orderid] int NULL,
    [action] nvarchar(200) NULL,
    [actiontype] int NULL,
    [dllname] nvarchar(200) NULL,
    [dllpar1] nvarchar(max) NULL,
    [dllpar2] nvarchar(max) NULL,
    [dllpar3] nvarchar(max) NULL,
    [dllpar4] nvarchar(max) NULL,
    [dllpar5] nvarchar(max) NULL,
    [dllpar6] nvarchar(max) NULL,
    [dllpar7] nvarchar(max) NULL,
    [dllpar8] nvarchar(max) NULL,
    [dllpar9] nvarchar(max) NULL,
    [dllpar10] nvarchar(max) NULL,
    [maxwindow] int NULL,
    [menucond] nvarchar(2000) NULL,
    [beforemsg] nvarchar(max) NULL,
    [ifrefresh] int NULL,
    [privilegeoper] nvarchar(max) NULL,
    [DBClickEvent] int NULL,
    [ifMoreClick] int NULL,
    [mergeExec] int NULL,
    [showtoolbar] int NULL,
    [showMode] int NULL,
    [isCopy] int NULL,
    [beforeTab] nvarchar(200) NULL,
    [isStartRun] int NULL,
    [isMrpClickBtn] int NULL,
    [countSql] nvarchar(max) NULL,
    [defailtImage] nvarchar(200) NULL,
    [disabletype] int NULL DEFAULT 0,
    [hintMsg] nvarchar(max) NULL,
    [visible] int NULL DEFAULT 0,
    [menutype] int NULL DEFAULT 0,
    [ShowMobile] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcardtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcardtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [sourceKey] nvarchar(200) NULL,
    [maincard] int NULL,
    [sort] int NULL,
    [name] nvarchar(200) NULL,
    [groupname] nvarchar(200) NULL,
    [groupvisible] int NULL,
    [orderid] int NULL,
    [mxorderid] int NULL,
    [visible] int NULL DEFAULT 1,
    [isforbidden] int NULL,
    [cardcss] int NULL,
    [cardcssvalue] nvarchar(200) NULL,
    [AllowModify] int NULL,
    [AllowAdd] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcarddetailtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcarddetailtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [sourceKey] nvarchar(200) NULL,
    [cardId] int NULL,
    [colid] int NULL,
    [rowid] int NULL,
    [colname] nvarchar(200) NULL,
    [displaytext] nvarchar(200) NULL,
    [fieldWidth] int NULL,
    [rowheight] int NULL,
    [lineHeight] int NULL,
    [splitline] int NULL,
    [fontname] nvarchar(200) NULL,
    [fontsize] int NULL,
    [fcolor] nvarchar(200) NULL,
    [bcolor] nvarchar(200) NULL,
    [dbcolor] nvarchar(200) NULL,
    [dfcolor] nvarchar(200) NULL,
    [fbold] int NULL,
    [fitalic] int NULL,
    [fstrikeline] int NULL,
    [RightAlign] int NULL,
    [textAlign] nvarchar(200) NULL,
    [displayType] int NULL,
    [condition] nvarchar(1000) NULL,
    [visible] int NULL DEFAULT 1,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcharttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcharttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] nvarchar(200) NULL,
    [formkey] nvarchar(200) NULL,
    [tabkey] varchar(100) NULL,
    [title] nvarchar(200) NULL,
    [charttype] int NULL,
    [sql] nvarchar(max) NULL,
    [xfield] nvarchar(200) NULL,
    [yfield] nvarchar(200) NULL,
    [orderid] int NULL,
    [visible] int NULL DEFAULT 1
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_chartcfg' AND xtype='U')
CREATE TABLE [dbo].[p_chartcfg] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] nvarchar(200) NULL,
    [formkey] nvarchar(200) NULL,
    [cfg] nvarchar(max) NULL,
    [styleid] int NULL,
    [IsAbsolutely] int NULL,
    [YScale] decimal(18,8) NULL,
    [yvaluefield1] varchar(50) NULL,
    [yvaluefield2] varchar(50) NULL,
    [valueVisible] int NULL DEFAULT 0,
    [labelangle] int NULL DEFAULT 0,
    [labelvisible] int NULL,
    [labelsize] int NULL,
    [legendvisible] int NULL,
    [labelSpaced] int NULL,
    [circlejagge] int NULL,
    [circlehollow] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_chartstyle' AND xtype='U')
CREATE TABLE [dbo].[p_chartstyle] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] nvarchar(200) NULL,
    [formkey] nvarchar(200) NULL,
    [style] nvarchar(max) NULL
)
GO

-- tables of the field/condition layer DataImpl (____/ERP copy) reads by table name (GetControlRows, GetBillMasterRows, GetCondition)
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_control' AND xtype='U')
CREATE TABLE [dbo].[wms_control] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [FieldType] int NULL,
    [FieldDataType] int NULL,
    [DataFormat] nvarchar(200) NULL,
    [FontColor] nvarchar(200) NULL,
    [FontSize] int NULL,
    [FColor] nvarchar(200) NULL,
    [bcolor] nvarchar(200) NULL,
    [bold] int NULL,
    [ftype] nvarchar(200) NULL,
    [ControlWidth] int NULL,
    [ControlHeight] int NULL,
    [ControlTop] int NULL,
    [ControlLeft] int NULL,
    [TabOrderId] int NULL,
    [orderid] int NULL,
    [Nullable] int NULL DEFAULT 1,
    [Disabled2] int NULL DEFAULT 0,
    [disableCond] nvarchar(1000) NULL,
    [disableType] int NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [UnionField] nvarchar(200) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [WhereCond] nvarchar(2000) NULL,
    [CalcExpress] nvarchar(1000) NULL,
    [CalcOrderId] int NULL,
    [SumCond] nvarchar(max) NULL,
    [SumText] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [BandField] nvarchar(200) NULL,
    [BandTitle] nvarchar(200) NULL,
    [HintText] nvarchar(max) NULL,
    [HintColor] nvarchar(200) NULL,
    [addModuleId] nvarchar(200) NULL,
    [AddModuleSpec] nvarchar(200) NULL,
    [IsAddControl] int NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [PurviewWidth] int NULL,
    [labelWidth] int NULL,
    [labelAlign] int NULL,
    [formkey] varchar(100) NULL,
    [visible] int NULL DEFAULT 1,
    [userGroupname] nvarchar(200) NULL,
    [retain0] nvarchar(200) NULL,
    [retain1] nvarchar(200) NULL,
    [retain2] nvarchar(200) NULL,
    [retain3] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_control_property' AND xtype='U')
CREATE TABLE [dbo].[wms_control_property] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [FieldType] int NULL,
    [FieldDataType] int NULL,
    [DataFormat] nvarchar(200) NULL,
    [FontColor] nvarchar(200) NULL,
    [FontSize] int NULL,
    [FColor] nvarchar(200) NULL,
    [bcolor] nvarchar(200) NULL,
    [bold] int NULL,
    [ftype] nvarchar(200) NULL,
    [ControlWidth] int NULL,
    [ControlHeight] int NULL,
    [ControlTop] int NULL,
    [ControlLeft] int NULL,
    [TabOrderId] int NULL,
    [orderid] int NULL,
    [Nullable] int NULL DEFAULT 1,
    [Disabled2] int NULL DEFAULT 0,
    [disableCond] nvarchar(1000) NULL,
    [disableType] int NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [UnionField] nvarchar(200) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [WhereCond] nvarchar(2000) NULL,
    [CalcExpress] nvarchar(1000) NULL,
    [CalcOrderId] int NULL,
    [SumCond] nvarchar(max) NULL,
    [SumText] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [BandField] nvarchar(200) NULL,
    [BandTitle] nvarchar(200) NULL,
    [HintText] nvarchar(max) NULL,
    [HintColor] nvarchar(200) NULL,
    [addModuleId] nvarchar(200) NULL,
    [AddModuleSpec] nvarchar(200) NULL,
    [IsAddControl] int NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [PurviewWidth] int NULL,
    [labelWidth] int NULL,
    [labelAlign] int NULL,
    [model] varchar(100) NULL,
    [menuid] varchar(100) NULL,
    [visible] int NULL DEFAULT 1
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_authorization' AND xtype='U')
CREATE TABLE [dbo].[wms_authorization] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modelid] varchar(100) NULL,
    [username] nvarchar(100) NULL,
    [tabname] varchar(100) NULL,
    [colList] nvarchar(2000) NULL,
    [allowflag] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_status' AND xtype='U')
CREATE TABLE [dbo].[wms_status] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tabname] varchar(100) NULL,
    [tabid] int NULL,
    [status] int NULL,
    [statusname] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ERP_ColumnUserStyles_V2' AND xtype='U')
CREATE TABLE [dbo].[ERP_ColumnUserStyles_V2] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ModuleId] varchar(100) NULL,
    [username] nvarchar(100) NULL,
    [FieldName] nvarchar(200) NULL,
    [width] int NULL,
    [visible] int NULL,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='billGrid' AND xtype='U')
CREATE TABLE [dbo].[billGrid] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FieldName] nvarchar(200) NULL,
    [FieldCaption] nvarchar(200) NULL,
    [FieldType] int NULL,
    [FieldDataType] int NULL,
    [DataFormat] nvarchar(200) NULL,
    [FontColor] nvarchar(200) NULL,
    [FontSize] int NULL,
    [FColor] nvarchar(200) NULL,
    [bcolor] nvarchar(200) NULL,
    [bold] int NULL,
    [ftype] nvarchar(200) NULL,
    [ControlWidth] int NULL,
    [ControlHeight] int NULL,
    [ControlTop] int NULL,
    [ControlLeft] int NULL,
    [TabOrderId] int NULL,
    [orderid] int NULL,
    [Nullable] int NULL DEFAULT 1,
    [Disabled2] int NULL DEFAULT 0,
    [disableCond] nvarchar(1000) NULL,
    [disableType] int NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [DisplayMember] nvarchar(200) NULL,
    [ValueMember] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [UnionField] nvarchar(200) NULL,
    [UnionSQL] nvarchar(max) NULL,
    [WhereCond] nvarchar(2000) NULL,
    [CalcExpress] nvarchar(1000) NULL,
    [CalcOrderId] int NULL,
    [SumCond] nvarchar(max) NULL,
    [SumText] nvarchar(max) NULL,
    [sumCalc] nvarchar(200) NULL,
    [BandField] nvarchar(200) NULL,
    [BandTitle] nvarchar(200) NULL,
    [HintText] nvarchar(max) NULL,
    [HintColor] nvarchar(200) NULL,
    [addModuleId] nvarchar(200) NULL,
    [AddModuleSpec] nvarchar(200) NULL,
    [IsAddControl] int NULL,
    [OperPurview] nvarchar(max) NULL,
    [ReadPurview] nvarchar(max) NULL,
    [PurviewWidth] int NULL,
    [labelWidth] int NULL,
    [labelAlign] int NULL,
    [ModuleId] varchar(100) NULL,
    [width] int NULL,
    [visible] int NULL DEFAULT 1
)
GO

-- audit flow definitions (base: p_systemdlltab*, bill: p_systembill*)
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabflow' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabflow] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [stepcode] int NULL,
    [stepname] nvarchar(100) NULL,
    [stepgroup] int NULL DEFAULT 0,
    [pstepcode] int NULL,
    [stepsql] nvarchar(max) NULL,
    [stepaction] nvarchar(200) NULL,
    [backaction] nvarchar(200) NULL,
    [billmodifyfields] nvarchar(2000) NULL,
    [detailmodifyfields] nvarchar(2000) NULL,
    [beforeevent] nvarchar(200) NULL,
    [afterevent] nvarchar(200) NULL,
    [stepapplytext] nvarchar(max) NULL,
    [stepbacktext] nvarchar(max) NULL,
    [stepapplycontent] nvarchar(max) NULL,
    [stepbackcontent] nvarchar(max) NULL,
    [stepclosetext] nvarchar(max) NULL,
    [stepclosecontent] nvarchar(max) NULL,
    [stepclosetip] nvarchar(200) NULL,
    [OperUser] nvarchar(2000) NULL,
    [ViewUser] nvarchar(2000) NULL,
    [stepOver] int NULL DEFAULT 0,
    [disjcp] int NULL,
    [islocked] varchar(1000) NULL,
    [requiredFields] varchar(2000) NULL,
    [requiredDetailFields] varchar(2000) NULL,
    [auditContent] varchar(5000) NULL,
    [isShown] int NULL DEFAULT 1,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillflow' AND xtype='U')
CREATE TABLE [dbo].[p_systembillflow] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [stepcode] int NULL,
    [stepname] nvarchar(100) NULL,
    [stepgroup] int NULL DEFAULT 0,
    [pstepcode] int NULL,
    [stepsql] nvarchar(max) NULL,
    [stepaction] nvarchar(200) NULL,
    [backaction] nvarchar(200) NULL,
    [billmodifyfields] nvarchar(2000) NULL,
    [detailmodifyfields] nvarchar(2000) NULL,
    [beforeevent] nvarchar(200) NULL,
    [afterevent] nvarchar(200) NULL,
    [stepapplytext] nvarchar(max) NULL,
    [stepbacktext] nvarchar(max) NULL,
    [stepapplycontent] nvarchar(max) NULL,
    [stepbackcontent] nvarchar(max) NULL,
    [stepclosetext] nvarchar(max) NULL,
    [stepclosecontent] nvarchar(max) NULL,
    [stepclosetip] nvarchar(200) NULL,
    [OperUser] nvarchar(2000) NULL,
    [ViewUser] nvarchar(2000) NULL,
    [stepOver] int NULL DEFAULT 0,
    [disjcp] int NULL,
    [islocked] varchar(1000) NULL,
    [requiredFields] varchar(2000) NULL,
    [requiredDetailFields] varchar(2000) NULL,
    [auditContent] varchar(5000) NULL,
    [isShown] int NULL DEFAULT 1,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabflowtypestep' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabflowtypestep] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [billtype] int NULL DEFAULT 0,
    [stepcode] int NULL,
    [stepname] nvarchar(100) NULL,
    [stepgroup] int NULL DEFAULT 0,
    [nextstepcode] int NULL,
    [autostep] int NULL DEFAULT 0,
    [autostepcond] nvarchar(2000) NULL,
    [StepClosed] int NULL DEFAULT 0,
    [viewuser] nvarchar(2000) NULL,
    [operuser] nvarchar(2000) NULL,
    [remindOper] nvarchar(2000) NULL,
    [comfirmOper] nvarchar(2000) NULL,
    [sta] int NULL,
    [stepcond] varchar(2000) NULL,
    [nextStepSelect] int NULL,
    [nextOperSelect] int NULL,
    [multiAudit] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillflowtypestep' AND xtype='U')
CREATE TABLE [dbo].[p_systembillflowtypestep] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [billtype] int NULL DEFAULT 0,
    [stepcode] int NULL,
    [stepname] nvarchar(100) NULL,
    [stepgroup] int NULL DEFAULT 0,
    [nextstepcode] int NULL,
    [autostep] int NULL DEFAULT 0,
    [autostepcond] nvarchar(2000) NULL,
    [StepClosed] int NULL DEFAULT 0,
    [viewuser] nvarchar(2000) NULL,
    [operuser] nvarchar(2000) NULL,
    [remindOper] nvarchar(2000) NULL,
    [comfirmOper] nvarchar(2000) NULL,
    [sta] int NULL,
    [stepcond] varchar(2000) NULL,
    [nextStepSelect] int NULL,
    [nextOperSelect] int NULL,
    [multiAudit] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabflowtypestepcfg' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabflowtypestepcfg] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typeCode] varchar(10) NULL,
    [billType] varchar(10) NULL,
    [option] varchar(4000) NULL,
    [cfgName] varchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillflowtypestepcfg' AND xtype='U')
CREATE TABLE [dbo].[p_systembillflowtypestepcfg] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typeCode] varchar(10) NULL,
    [billType] varchar(10) NULL,
    [option] varchar(4000) NULL,
    [cfgName] varchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlltabflowstepgrid' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlltabflowstepgrid] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [stepcode] int NULL,
    [FieldName] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [width] int NULL,
    [orderid] int NULL,
    [isVisible] int NULL DEFAULT 1,
    [dataformat] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillstepgrid' AND xtype='U')
CREATE TABLE [dbo].[p_systembillstepgrid] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [stepcode] int NULL,
    [FieldName] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [width] int NULL,
    [orderid] int NULL,
    [isVisible] int NULL DEFAULT 1,
    [dataformat] nvarchar(200) NULL
)
GO

-- flow state per record: p_baseflowoper (base) / wms_billflowoper (bill); history p_baseflowstep / wms_billflowstep
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_baseflowoper' AND xtype='U')
CREATE TABLE [dbo].[p_baseflowoper] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [billtype] int NULL DEFAULT 0,
    [stepcode] int NULL,
    [stepover] int NULL DEFAULT 0,
    [pstepcode] varchar(1000) NULL,
    [operators] nvarchar(2000) NULL,
    [browsers] nvarchar(2000) NULL,
    [operatorid] int NULL,
    [operatedate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_billflowoper' AND xtype='U')
CREATE TABLE [dbo].[wms_billflowoper] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [billtype] int NULL DEFAULT 0,
    [stepcode] int NULL,
    [stepover] int NULL DEFAULT 0,
    [pstepcode] varchar(1000) NULL,
    [operators] nvarchar(2000) NULL,
    [browsers] nvarchar(2000) NULL,
    [operatorid] int NULL,
    [operatedate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_baseflowstep' AND xtype='U')
CREATE TABLE [dbo].[p_baseflowstep] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [flowSourceKey] varchar(100) NULL,
    [modid] varchar(50) NULL,
    [billtype] int NULL DEFAULT 0,
    [stepCode] int NULL,
    [stepName] nvarchar(100) NULL,
    [happenTime] datetime NULL,
    [applyTime] datetime NULL,
    [operTime] datetime NULL,
    [operatorId] int NULL,
    [operatorName] nvarchar(50) NULL,
    [operAdvice] nvarchar(2000) NULL,
    [operDirection] varchar(1) NULL,
    [autoStep] int NULL DEFAULT 0,
    [operSignature] varchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_billflowstep' AND xtype='U')
CREATE TABLE [dbo].[wms_billflowstep] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [flowSourceKey] varchar(100) NULL,
    [modid] varchar(50) NULL,
    [billtype] int NULL DEFAULT 0,
    [stepCode] int NULL,
    [stepName] nvarchar(100) NULL,
    [happenTime] datetime NULL,
    [applyTime] datetime NULL,
    [operTime] datetime NULL,
    [operatorId] int NULL,
    [operatorName] nvarchar(50) NULL,
    [operAdvice] nvarchar(2000) NULL,
    [operDirection] varchar(1) NULL,
    [autoStep] int NULL DEFAULT 0,
    [operSignature] varchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_baseflowcomfirm' AND xtype='U')
CREATE TABLE [dbo].[p_baseflowcomfirm] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [stepcode] int NULL,
    [operatorid] int NULL,
    [comfirmFlag] int NULL DEFAULT 0,
    [comfirmOper] nvarchar(max) NULL,
    [comfirmDate] datetime NULL,
    [comfirmAdvice] nvarchar(2000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_billflowconfirm' AND xtype='U')
CREATE TABLE [dbo].[wms_billflowconfirm] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [stepcode] int NULL,
    [operatorid] int NULL,
    [comfirmFlag] int NULL DEFAULT 0,
    [comfirmOper] nvarchar(max) NULL,
    [comfirmDate] datetime NULL,
    [comfirmAdvice] nvarchar(2000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='wms_billflowcomfirm' AND xtype='U')
CREATE TABLE [dbo].[wms_billflowcomfirm] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [stepcode] int NULL,
    [operatorid] int NULL,
    [comfirmFlag] int NULL DEFAULT 0,
    [comfirmOper] nvarchar(max) NULL,
    [comfirmDate] datetime NULL,
    [comfirmAdvice] nvarchar(2000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemauditchangelog' AND xtype='U')
CREATE TABLE [dbo].[p_systemauditchangelog] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [moduleId] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [orderNumber] varchar(100) NULL,
    [stepCode] int NULL,
    [fieldName] nvarchar(200) NULL,
    [fieldCaption] nvarchar(200) NULL,
    [oldValue] nvarchar(max) NULL,
    [newValue] nvarchar(max) NULL,
    [operatorId] int NULL,
    [operatorName] nvarchar(200) NULL,
    [operateDate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcheckcommenttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcheckcommenttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [moduleid] varchar(50) NULL,
    [keyValue] varchar(100) NULL,
    [stepCode] int NULL,
    [pdataguid] nvarchar(200) NULL,
    [comment_text] nvarchar(max) NULL,
    [commenttype] int NULL,
    [operatorid] int NULL,
    [operatorname] nvarchar(200) NULL,
    [operatedate] datetime NULL DEFAULT getdate(),
    [atts] nvarchar(max) NULL,
    [c_address] nvarchar(200) NULL,
    [c_address_itude] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemchecktab' AND xtype='U')
CREATE TABLE [dbo].[p_systemchecktab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [stepcode] int NULL,
    [stepover] int NULL DEFAULT 0,
    [operatorid] int NULL,
    [operatedate] datetime NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemUserDataAccessTab' AND xtype='U')
CREATE TABLE [dbo].[p_systemUserDataAccessTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [userId] int NULL,
    [tabName] varchar(100) NULL,
    [colList] nvarchar(2000) NULL,
    [allowflag] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemcheckparamtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemcheckparamtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [stepcode] int NULL,
    [specemployeeids] nvarchar(2000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemprivilegeagenttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemprivilegeagenttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [sourceuser] nvarchar(200) NULL,
    [targetuser] nvarchar(200) NULL,
    [starttime] datetime NULL,
    [endtime] datetime NULL,
    [ban] int NULL DEFAULT 1
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillauditattach' AND xtype='U')
CREATE TABLE [dbo].[p_systembillauditattach] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [typecode] varchar(50) NULL,
    [stepcode] int NULL,
    [attachname] nvarchar(200) NULL,
    [attachtype] int NULL,
    [attachsql] nvarchar(max) NULL,
    [unionvalue] nvarchar(200) NULL,
    [unionmodule] nvarchar(200) NULL,
    [unionparentfield] nvarchar(200) NULL,
    [unionCond] nvarchar(2000) NULL,
    [displaymode] int NULL,
    [orderid] int NULL,
    [isVisible] int NULL DEFAULT 0,
    [ShowMobile] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillauditattachdetail' AND xtype='U')
CREATE TABLE [dbo].[p_systembillauditattachdetail] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [attachId] int NULL,
    [fieldname] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [width] int NULL,
    [dataformat] nvarchar(200) NULL,
    [isSum] int NULL,
    [sumCond] nvarchar(max) NULL,
    [calcExpr] nvarchar(1000) NULL,
    [isVisible] int NULL DEFAULT 0,
    [orderid] int NULL
)
GO

-- bill sources
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillsource' AND xtype='U')
CREATE TABLE [dbo].[p_systembillsource] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [typecode] varchar(50) NULL,
    [formkey] nvarchar(200) NULL,
    [sourcetype] int NULL,
    [sourcekeyfield] nvarchar(200) NULL,
    [sourceresult] nvarchar(200) NULL,
    [sourcesql] nvarchar(max) NULL,
    [detailsql] nvarchar(max) NULL,
    [detailenablecond] nvarchar(2000) NULL,
    [detailenablemsg] nvarchar(max) NULL,
    [username] nvarchar(200) NULL,
    [viewoper] nvarchar(2000) NULL,
    [isvisible] int NULL DEFAULT 0,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillsourcedetail' AND xtype='U')
CREATE TABLE [dbo].[p_systembillsourcedetail] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [sourceid] int NULL,
    [sourcekey] nvarchar(200) NULL,
    [FieldName] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [dataformat] nvarchar(200) NULL,
    [isVisible] int NULL DEFAULT 0,
    [orderid] int NULL,
    [width] int NULL,
    [isSum] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillsourcegrid' AND xtype='U')
CREATE TABLE [dbo].[p_systembillsourcegrid] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [sourceid] int NULL,
    [sourcekey] nvarchar(200) NULL,
    [FieldName] nvarchar(200) NULL,
    [username] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [width] int NULL,
    [dataformat] nvarchar(200) NULL,
    [isSum] int NULL,
    [dataAlignment] int NULL DEFAULT 0,
    [labelAlign] int NULL DEFAULT 0,
    [isVisible] int NULL DEFAULT 0,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillsourcecond' AND xtype='U')
CREATE TABLE [dbo].[p_systembillsourcecond] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formkey] nvarchar(200) NULL,
    [controlname] nvarchar(200) NULL,
    [controllabel] nvarchar(200) NULL,
    [controlType] int NULL,
    [ControlWidth] int NULL,
    [ControlHeight] int NULL,
    [ControlTop] int NULL,
    [ControlLeft] int NULL,
    [edited] int NULL DEFAULT 0,
    [Disabled2] int NULL,
    [nullable] int NULL DEFAULT 1,
    [sourceSql] nvarchar(max) NULL,
    [keyField] nvarchar(200) NULL,
    [resultField] nvarchar(200) NULL,
    [defaultvalue] nvarchar(1000) NULL,
    [checkCond] nvarchar(2000) NULL,
    [unionValue] nvarchar(200) NULL,
    [unionFields] nvarchar(max) NULL,
    [InputHintText] nvarchar(max) NULL,
    [TitleColor] nvarchar(200) NULL,
    [ScanAfterEmpty] int NULL,
    [ShowMobile] int NULL,
    [dataformat] varchar(100) NULL,
    [disableCond] varchar(1000) NULL,
    [disableType] int NULL,
    [fontsize] int NULL
)
GO

-- attachments
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_fm_directorytab' AND xtype='U')
CREATE TABLE [dbo].[p_fm_directorytab] (
    [dirId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PID] varchar(100) NULL,
    [ParentId] int NULL,
    [sName] nvarchar(200) NULL,
    [vname] nvarchar(200) NULL,
    [dllcoid] varchar(50) NULL,
    [speciesno] varchar(200) NULL,
    [relationCode] nvarchar(200) NULL,
    [creator] int NULL,
    [CreateTime] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_fm_filetab' AND xtype='U')
CREATE TABLE [dbo].[p_fm_filetab] (
    [fileId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ParentId] int NULL,
    [sName] nvarchar(500) NULL,
    [vname] nvarchar(500) NULL,
    [dllcoid] varchar(50) NULL,
    [speciesno] varchar(200) NULL,
    [stepcode] int NULL,
    [fileSize] bigint NULL,
    [tottime] int NULL,
    [webpath] nvarchar(1000) NULL,
    [fileNo] nvarchar(200) NULL,
    [fileLock] int NULL DEFAULT 0,
    [fileorderid] int NULL,
    [creator] int NULL,
    [CreateTime] datetime NULL DEFAULT getdate(),
    [owner_body_id] int NULL,
    [source] nvarchar(200) NULL,
    [deleted] int NULL DEFAULT 0,
    [pathname] nvarchar(1000) NULL,
    [ID] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_fm_webcussettab' AND xtype='U')
CREATE TABLE [dbo].[p_fm_webcussettab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] varchar(50) NULL,
    [operatorId] int NULL,
    [viewType] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bmp_productspeciestab' AND xtype='U')
CREATE TABLE [dbo].[bmp_productspeciestab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SpeciesNo] varchar(200) NULL,
    [SpeciesName] nvarchar(200) NULL,
    [remark] nvarchar(200) NULL,
    [ParentId] int NULL,
    [uploadOper] nvarchar(2000) NULL,
    [downloadOper] nvarchar(2000) NULL,
    [deleteOper] nvarchar(2000) NULL,
    [previewOper] nvarchar(2000) NULL,
    [NAttcOper] nvarchar(2000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='T_SystemFileTab' AND xtype='U')
CREATE TABLE [dbo].[T_SystemFileTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FileName] nvarchar(500) NULL,
    [FileSize] varchar(50) NULL,
    [FilePath] nvarchar(1000) NULL,
    [SpeciesNo] varchar(200) NULL,
    [MenuCode] varchar(50) NULL,
    [PrimaryKey] varchar(100) NULL,
    [PrimaryValue] varchar(100) NULL,
    [CreateID] int NULL,
    [CreateName] nvarchar(50) NULL,
    [CreateDate] datetime NULL DEFAULT getdate(),
    [FileState] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='sl_rate_sheet_bill' AND xtype='U')
CREATE TABLE [dbo].[sl_rate_sheet_bill] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [bill_id] varchar(100) NULL,
    [owner_la_rela_id] varchar(100) NULL,
    [pathname] nvarchar(1000) NULL,
    [filename] nvarchar(500) NULL,
    [sName] nvarchar(500) NULL,
    [creator] int NULL,
    [date_created] datetime NULL DEFAULT getdate(),
    [owner_body_id] varchar(100) NULL,
    [deleted] int NULL DEFAULT 0,
    [sl_account_no] varchar(100) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_pubfiletab' AND xtype='U')
CREATE TABLE [dbo].[p_pubfiletab] (
    [fileid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [btm] nvarchar(200) NULL,
    [PfileName] nvarchar(200) NULL,
    [pfilename1] nvarchar(200) NULL
)
GO

-- messages / notices
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmessagetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmessagetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [NoticeUserID] int NULL,
    [NoticeUserName] nvarchar(200) NULL,
    [Title] nvarchar(500) NULL,
    [Msg] nvarchar(max) NULL,
    [MsgDetail] nvarchar(max) NULL,
    [DllCoid] varchar(50) NULL,
    [DllFileName] nvarchar(200) NULL,
    [ReadFlag] int NULL DEFAULT 0,
    [DeleteFlag] int NULL DEFAULT 0,
    [CreateDate] datetime NULL DEFAULT getdate(),
    [CreateUserID] int NULL,
    [CreateUserName] nvarchar(200) NULL,
    [ringName] nvarchar(200) NULL,
    [templetename] nvarchar(200) NULL,
    [keyvalue] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemnotification' AND xtype='U')
CREATE TABLE [dbo].[p_systemnotification] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserId] int NULL,
    [LoginAccount] nvarchar(200) NULL,
    [messid] nvarchar(200) NULL,
    [msgid] nvarchar(200) NULL,
    [msgid1] nvarchar(200) NULL,
    [TypeId] int NULL,
    [DLLCoid] varchar(50) NULL,
    [ModuleName] nvarchar(200) NULL,
    [DllFileName] nvarchar(200) NULL,
    [menuid] int NULL,
    [billdocument_id] varchar(100) NULL,
    [stepcode] int NULL,
    [Msg] nvarchar(max) NULL,
    [Cnt] int NULL,
    [Cnt1] int NULL,
    [Status] int NULL DEFAULT 0,
    [Created] datetime NULL DEFAULT getdate(),
    [confirmid] nvarchar(200) NULL,
    [modtype] int NULL,
    [ringName] nvarchar(200) NULL,
    [templetename] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemnotification_history' AND xtype='U')
CREATE TABLE [dbo].[p_systemnotification_history] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserId] int NULL,
    [messid] nvarchar(200) NULL,
    [DLLCoid] varchar(50) NULL,
    [modulename] nvarchar(200) NULL,
    [dllname] nvarchar(200) NULL,
    [menuid] int NULL,
    [menumode] int NULL,
    [keyvalue] varchar(100) NULL,
    [stepcode] int NULL,
    [AuditMessages] nvarchar(max) NULL,
    [num] int NULL,
    [hasSearch] int NULL,
    [Status] int NULL,
    [StatusMsg] nvarchar(max) NULL,
    [OperateDate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemnotification_cloud' AND xtype='U')
CREATE TABLE [dbo].[p_systemnotification_cloud] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserId] int NULL,
    [messid] nvarchar(200) NULL,
    [DLLCoid] varchar(50) NULL,
    [ModuleName] nvarchar(200) NULL,
    [DllFileName] nvarchar(200) NULL,
    [menuid] int NULL,
    [ringName] nvarchar(200) NULL,
    [msg] nvarchar(max) NULL,
    [billdocument_id] varchar(100) NULL,
    [stepcode] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemnoticesheet' AND xtype='U')
CREATE TABLE [dbo].[p_systemnoticesheet] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserId] int NULL,
    [Msg] nvarchar(max) NULL,
    [Created] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_announcement' AND xtype='U')
CREATE TABLE [dbo].[p_announcement] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Billdocument_Id] varchar(50) NULL,
    [title] nvarchar(500) NULL,
    [content] nvarchar(max) NULL,
    [OperatorId] int NULL,
    [Operatorname] varchar(50) NULL,
    [OperateDate] datetime NULL DEFAULT getdate(),
    [notice] varchar(5000) NULL,
    [str] varchar(200) NULL,
    [ban] int NULL,
    [Affirmer] int NULL,
    [AffirmDate] datetime NULL,
    [stepcode] int NULL,
    [stepTime] decimal(8,2) NULL,
    [endTime] datetime NULL,
    [stepOver] int NULL DEFAULT 0,
    [stepOverTime] datetime NULL,
    [stepOverId] int NULL,
    [stepOverName] varchar(20) NULL,
    [billType] int NULL,
    [stepDirection] varchar(50) NULL,
    [happentime] datetime NULL,
    [pStepCode] varchar(100) NULL,
    [cancelFlag] int NULL,
    [cancelTime] datetime NULL,
    [cancelOper] int NULL,
    [bz] int NULL,
    [date] datetime NULL,
    [enableFlag] int NULL DEFAULT 1
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_wx_bsclientmsg' AND xtype='U')
CREATE TABLE [dbo].[p_wx_bsclientmsg] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [UserId] int NULL,
    [moduleid] varchar(50) NULL,
    [keyvalue] varchar(100) NULL,
    [stepcode] int NULL,
    [AuditMessages] nvarchar(max) NULL,
    [operDate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwxmsgtpltab' AND xtype='U')
CREATE TABLE [dbo].[p_systemwxmsgtpltab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [templeteid] nvarchar(200) NULL,
    [tplnames] nvarchar(200) NULL,
    [tablenames] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemsmstempletetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemsmstempletetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [templeteId] nvarchar(200) NULL,
    [tempContent] nvarchar(2000) NULL,
    [sendobject] nvarchar(200) NULL,
    [issend] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_validcode' AND xtype='U')
CREATE TABLE [dbo].[p_validcode] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [phone] nvarchar(200) NULL,
    [validcode] nvarchar(200) NULL,
    [type] int NULL,
    [ip] nvarchar(200) NULL,
    [sendtime] datetime NULL DEFAULT getdate(),
    [used] int NULL DEFAULT 0,
    [username] varchar(100) NULL,
    [uuid] varchar(100) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_ClientUserTab' AND xtype='U')
CREATE TABLE [dbo].[p_ClientUserTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [docCode] nvarchar(200) NULL,
    [coid] nvarchar(200) NULL,
    [linkPhone] nvarchar(200) NULL,
    [clientName] nvarchar(200) NULL,
    [disabled] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='Crm_EmployeeLocation' AND xtype='U')
CREATE TABLE [dbo].[Crm_EmployeeLocation] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [employeeId] int NULL,
    [createTime] datetime NULL DEFAULT getdate(),
    [lng] decimal(18,8) NULL,
    [lat] decimal(18,8) NULL,
    [address] nvarchar(500) NULL,
    [imgs1] varchar(5000) NULL,
    [attcfreetype] varchar(20) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_wxuserbindcustomer' AND xtype='U')
CREATE TABLE [dbo].[p_wxuserbindcustomer] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [openid] nvarchar(200) NULL,
    [userid] int NULL,
    [customerid] nvarchar(200) NULL,
    [Coid] varchar(100) NULL,
    [bindtime] datetime NULL DEFAULT getdate(),
    [CreateTime] datetime NULL DEFAULT getdate()
)
GO

-- roles / purview
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemrolesettab' AND xtype='U')
CREATE TABLE [dbo].[p_systemrolesettab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [roleName] nvarchar(200) NULL,
    [enableflag] int NULL DEFAULT 0,
    [ReadPurview] nvarchar(max) NULL,
    [EditPurview] nvarchar(max) NULL,
    [remark] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemroleopersettab' AND xtype='U')
CREATE TABLE [dbo].[p_systemroleopersettab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [roleId] int NULL,
    [roleOperatorId] int NULL,
    [operatorname] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemprivilege' AND xtype='U')
CREATE TABLE [dbo].[p_systemprivilege] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modid] varchar(50) NULL,
    [privTypeId] int NULL,
    [userList] nvarchar(max) NULL,
    [privilegeView] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_subsyspurviewtab' AND xtype='U')
CREATE TABLE [dbo].[p_subsyspurviewtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubSysId] int NULL,
    [userId] int NULL,
    [purview] nvarchar(max) NULL
)
GO

-- desktop / workbench
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemfirstpagesettab' AND xtype='U')
CREATE TABLE [dbo].[p_systemfirstpagesettab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [itemCode] nvarchar(200) NULL,
    [itemTitle] nvarchar(200) NULL,
    [itemType] nvarchar(200) NULL,
    [itemTypeFull] nvarchar(200) NULL,
    [itemTemplate] nvarchar(max) NULL,
    [itemDataSource] nvarchar(max) NULL,
    [itemLinked] nvarchar(200) NULL,
    [itemIMG] nvarchar(200) NULL,
    [itemPrivilege] nvarchar(max) NULL,
    [itemOrder] int NULL,
    [itemWidth] int NULL,
    [itemHeight] int NULL,
    [itemRowNo] int NULL,
    [enableFlag] int NULL DEFAULT 1,
    [enableType] int NULL,
    [operateDate] datetime NULL DEFAULT getdate(),
    [operatorName] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdllfirstpagetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemdllfirstpagetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] varchar(50) NULL,
    [itemCode] nvarchar(200) NULL,
    [itemOrder] int NULL,
    [itemWidth] int NULL,
    [itemHeight] int NULL,
    [itemRowNo] int NULL,
    [itemLeft] int NULL,
    [itemTop] int NULL,
    [queryField] nvarchar(200) NULL,
    [condition] nvarchar(2000) NULL,
    [enableFlag] int NULL DEFAULT 1,
    [deleted] bit NULL DEFAULT 0,
    [operateDate] datetime NULL DEFAULT getdate(),
    [operatorName] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdlloperfirstpagetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemdlloperfirstpagetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] varchar(50) NULL,
    [operatorId] int NULL,
    [itemCode] nvarchar(200) NULL,
    [itemOrder] int NULL,
    [itemWidth] int NULL,
    [itemHeight] int NULL,
    [itemRowNo] int NULL,
    [itemLeft] int NULL,
    [itemTop] int NULL,
    [enableFlag] int NULL DEFAULT 1,
    [deleted] bit NULL DEFAULT 0,
    [operateDate] datetime NULL DEFAULT getdate(),
    [operatorName] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemoperfirstpagetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemoperfirstpagetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [operatorId] int NULL,
    [itemCode] nvarchar(200) NULL,
    [itemOrder] int NULL,
    [itemWidth] int NULL,
    [itemHeight] int NULL,
    [itemRowNo] int NULL,
    [itemLeft] int NULL,
    [itemTop] int NULL,
    [enableFlag] int NULL DEFAULT 1,
    [deleted] bit NULL DEFAULT 0,
    [operateDate] datetime NULL DEFAULT getdate(),
    [operatorName] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemoperfirstpagesettab' AND xtype='U')
CREATE TABLE [dbo].[p_systemoperfirstpagesettab] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [itemtype] nvarchar(200) NULL,
    [enableFlag] int NULL DEFAULT 1,
    [itemOrder] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemoperfirstpagesetlisttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemoperfirstpagesetlisttab] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [MID] int NULL,
    [MODID] varchar(50) NULL,
    [title] nvarchar(200) NULL,
    [title1] nvarchar(200) NULL,
    [dllname] nvarchar(200) NULL,
    [EXE_TYPE] int NULL,
    [countenable] int NULL,
    [ORDERID] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemoperfirstpageuserlayouttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemoperfirstpageuserlayouttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [OperatorId] int NULL,
    [ItemType] nvarchar(50) NULL,
    [ItemId] int NULL,
    [OrderId] int NULL,
    [Revision] int NULL DEFAULT 0,
    [UpdateTime] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_messagetoollinkdlltab' AND xtype='U')
CREATE TABLE [dbo].[p_messagetoollinkdlltab] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [EmployeeID] int NULL,
    [LMenuid] int NULL,
    [Lsubsysid] int NULL,
    [ObjDll] nvarchar(200) NULL,
    [dllcoid] varchar(50) NULL,
    [DllShowCaption] nvarchar(200) NULL,
    [cardId] int NULL,
    [ItemTagid] int NULL,
    [GroupTagid] int NULL,
    [LinkModeTag] int NULL,
    [href] nvarchar(200) NULL,
    [OrderId] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemtodotasktab' AND xtype='U')
CREATE TABLE [dbo].[p_systemtodotasktab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ModuleId] varchar(50) NULL,
    [P_System_TT_OperatorId] int NULL,
    [P_System_TT_ModuleId] varchar(50) NULL,
    [P_System_TT_ModId] varchar(50) NULL,
    [P_System_TT_DllCoid] varchar(50) NULL,
    [title] nvarchar(200) NULL,
    [cnt] int NULL
)
GO

-- print
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwebprint' AND xtype='U')
CREATE TABLE [dbo].[p_systemwebprint] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [printname] nvarchar(200) NULL,
    [content] nvarchar(max) NULL,
    [downloadCount] int NULL DEFAULT 0,
    [operatorid] int NULL,
    [operatedate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwebprinttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemwebprinttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [operatorId] int NULL,
    [operatorName] varchar(100) NULL,
    [dllcoId] varchar(100) NULL,
    [tab] nvarchar(200) NULL,
    [printname] nvarchar(200) NULL,
    [printName2] nvarchar(200) NULL,
    [content] nvarchar(max) NULL,
    [billdocumentId] varchar(100) NULL,
    [contextMenuId] int NULL,
    [printSta] int NULL DEFAULT 0,
    [sql1] varchar(8000) NULL,
    [sql2] varchar(8000) NULL,
    [sql3] varchar(8000) NULL,
    [sql4] varchar(8000) NULL,
    [downloadCount] int NULL DEFAULT 0,
    [visible] int NULL DEFAULT 1,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdllprintmodtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemdllprintmodtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [printname] nvarchar(200) NULL,
    [content] nvarchar(max) NULL,
    [visible] int NULL DEFAULT 1,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemformprinttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemformprinttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formKey] nvarchar(200) NULL,
    [printName] nvarchar(200) NULL,
    [xml] nvarchar(max) NULL,
    [multiple] int NULL,
    [defaultFlag] int NULL,
    [printOrder] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemformdefaultconfigtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemformdefaultconfigtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [formKey] nvarchar(200) NULL,
    [printName] nvarchar(200) NULL,
    [cfg] nvarchar(max) NULL,
    [defaultPrintFormKey] varchar(100) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemprintxlsconfigtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemprintxlsconfigtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Menuid] int NULL,
    [PBName] nvarchar(200) NULL,
    [ConfigFlag] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemappsinglelabelprinttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemappsinglelabelprinttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [code] nvarchar(200) NULL,
    [printProject] nvarchar(200) NULL,
    [printTask] nvarchar(max) NULL,
    [isActive] int NULL DEFAULT 1
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemAppLabelPrintTab' AND xtype='U')
CREATE TABLE [dbo].[p_systemAppLabelPrintTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] varchar(100) NULL,
    [printName] nvarchar(100) NULL,
    [orderId] int NULL DEFAULT 0,
    [printCount] int NULL DEFAULT 1,
    [visible] bit NULL DEFAULT 1,
    [draftContent] nvarchar(max) NULL,
    [draftVersion] int NULL DEFAULT 0,
    [publishedContent] nvarchar(max) NULL,
    [publishedName] nvarchar(100) NULL,
    [publishedOrderId] int NULL,
    [publishedPrintCount] int NULL,
    [publishedVersion] int NULL DEFAULT 0,
    [publishedDraftVersion] int NULL DEFAULT 0,
    [modifyOperatorId] int NULL,
    [modifyOperatorName] nvarchar(100) NULL,
    [modifyTime] datetime NULL,
    [publishOperatorId] int NULL,
    [publishOperatorName] nvarchar(100) NULL,
    [publishTime] datetime NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_pubrpsettab' AND xtype='U')
CREATE TABLE [dbo].[p_pubrpsettab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [ban] int NULL,
    [bantab] nvarchar(200) NULL,
    [bandesc] nvarchar(200) NULL,
    [alias] nvarchar(200) NULL,
    [orderid] int NULL,
    [_ban_dbcode] nvarchar(200) NULL,
    [cusopurl] nvarchar(200) NULL,
    [usrclass] int NULL,
    [mycontrol] nvarchar(max) NULL,
    [dytab] nvarchar(200) NULL,
    [moduleContent] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_formreporttab' AND xtype='U')
CREATE TABLE [dbo].[p_formreporttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FormKey] nvarchar(200) NULL,
    [JsFunOnLoad] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemreportprojecttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemreportprojecttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ModuleId] varchar(50) NULL,
    [OperatorId] varchar(50) NULL,
    [ProjectName] nvarchar(200) NULL,
    [ProjectMode] int NULL,
    [SearchValue] nvarchar(max) NULL,
    [OperateDate] datetime NULL DEFAULT getdate()
)
GO

-- schemes
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmoduleschemetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmoduleschemetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modCode] nvarchar(200) NULL,
    [moduleId] varchar(50) NULL,
    [title] nvarchar(200) NULL,
    [leaf] int NULL,
    [reportType] int NULL,
    [isEnable] int NULL DEFAULT 1
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmoduleschemelisttab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmoduleschemelisttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [groupId] int NULL,
    [schemeFieldId] int NULL,
    [dynamicformid] int NULL,
    [schemeCn] nvarchar(200) NULL,
    [enName] nvarchar(200) NULL,
    [width] int NULL,
    [enable] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmoduleschemefieldtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmoduleschemefieldtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [modCode] nvarchar(200) NULL,
    [schemeField] nvarchar(200) NULL,
    [schemeFieldCn] nvarchar(200) NULL,
    [formFieldName] nvarchar(200) NULL,
    [useDictionaryData] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmoduleschemeruletab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmoduleschemeruletab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [groupId] int NULL,
    [rule] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmodulefielddatasourcetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmodulefielddatasourcetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [sql] nvarchar(max) NULL,
    [vSql] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemmoduledynamicformtab' AND xtype='U')
CREATE TABLE [dbo].[p_systemmoduledynamicformtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [MouldAttr] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_productsyssettab' AND xtype='U')
CREATE TABLE [dbo].[p_productsyssettab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [groupid] int NULL,
    [item] nvarchar(200) NULL,
    [sysname] nvarchar(200) NULL,
    [dbname] nvarchar(200) NULL,
    [FieldType] int NULL,
    [defaultName] nvarchar(200) NULL,
    [defaultid] nvarchar(200) NULL,
    [FieldSQL] nvarchar(max) NULL,
    [DataSourceSql] nvarchar(max) NULL,
    [RelevanceField] nvarchar(200) NULL,
    [RelevanceValue] nvarchar(200) NULL,
    [DataFormat] nvarchar(200) NULL,
    [ProhibitEdited] int NULL,
    [musttig] int NULL,
    [orderid] int NULL,
    [fxname] nvarchar(200) NULL,
    [fxtypedb] nvarchar(200) NULL,
    [FxTypeCz] nvarchar(200) NULL,
    [ConnectorStr] nvarchar(200) NULL,
    [ConnectorStrCz] nvarchar(200) NULL,
    [EndConnectorStrCz] nvarchar(200) NULL,
    [FxTypeZhsx] nvarchar(200) NULL,
    [ConnectorStrZhsx] nvarchar(200) NULL,
    [EndConnectorStrZhsx] nvarchar(200) NULL,
    [ProDeSort] nvarchar(200) NULL,
    [ZhSxdbName] nvarchar(200) NULL,
    [FxTypeGg] nvarchar(200) NULL,
    [ConnectorStrGg] nvarchar(200) NULL,
    [EndConnectorStrGg] nvarchar(200) NULL,
    [SpecSort] nvarchar(200) NULL,
    [SpecDbName] nvarchar(200) NULL,
    [FxTypeXh] nvarchar(200) NULL,
    [ConnectorStrXh] nvarchar(200) NULL,
    [EndConnectorStrXh] nvarchar(200) NULL,
    [ModelSort] nvarchar(200) NULL,
    [ModelDbName] nvarchar(200) NULL,
    [GradeSort] nvarchar(200) NULL,
    [CzdbName] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_productsyssetgrouptab' AND xtype='U')
CREATE TABLE [dbo].[p_productsyssetgrouptab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [groupid] int NULL,
    [ItemName] nvarchar(200) NULL,
    [speciesno] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_productsyslisttab' AND xtype='U')
CREATE TABLE [dbo].[p_productsyslisttab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [mid] int NULL,
    [midno] nvarchar(200) NULL,
    [sysnamelist] nvarchar(max) NULL,
    [bak] nvarchar(200) NULL
)
GO

-- 001 DataInterface (data push API): configuration it reads when present, and its log (written on every call)
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_SystemToLsApiTab' AND xtype='U')
CREATE TABLE [dbo].[P_SystemToLsApiTab] (
    [id] varchar(50) NOT NULL PRIMARY KEY,
    [title] nvarchar(200) NULL,
    [tableName] varchar(100) NULL,
    [primaryKey] varchar(100) NULL,
    [outputKey] varchar(100) NULL,
    [actionType] varchar(50) NULL,
    [afterSql] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_SystemToLsApiPmsTab' AND xtype='U')
CREATE TABLE [dbo].[P_SystemToLsApiPmsTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [mainId] varchar(50) NULL,
    [fileName] nvarchar(500) NULL,
    [condition] nvarchar(max) NULL,
    [conditionInsert] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_SystemToLsApiDtlsTab' AND xtype='U')
CREATE TABLE [dbo].[P_SystemToLsApiDtlsTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [mainId] varchar(50) NULL,
    [tableName] varchar(100) NULL,
    [primaryKey] varchar(100) NULL,
    [fileName] nvarchar(500) NULL,
    [mainUnionKey] varchar(100) NULL,
    [dtlUnionKey] varchar(100) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_SystemToLsApiDtlsPmsTab' AND xtype='U')
CREATE TABLE [dbo].[P_SystemToLsApiDtlsPmsTab] (
    [pid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [id] int NULL,
    [fileName] nvarchar(500) NULL,
    [condition] nvarchar(max) NULL,
    [conditionInsert] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_SystemToLsApiLogTab' AND xtype='U')
CREATE TABLE [dbo].[P_SystemToLsApiLogTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [url] nvarchar(1000) NULL,
    [apiNo] varchar(50) NULL,
    [tableName] varchar(100) NULL,
    [actionType] varchar(50) NULL,
    [actionTypeName] nvarchar(100) NULL,
    [data] nvarchar(max) NULL,
    [succeed] varchar(10) NULL,
    [returnMsg] nvarchar(max) NULL,
    [sendDate] datetime NULL DEFAULT getdate()
)
GO

-- other
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwebupdatetab' AND xtype='U')
CREATE TABLE [dbo].[p_systemwebupdatetab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [version] varchar(100) NULL,
    [versioncode] int NULL,
    [name] varchar(50) NULL,
    [note] varchar(500) NULL,
    [download] varchar(500) NULL,
    [desc] varchar(50) NULL,
    [minUpdVerCode] int NULL,
    [maxUpdVerCode] int NULL,
    [force] int NULL DEFAULT 0,
    [ignore] int NULL DEFAULT 0,
    [createDate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemwebupdatehistab' AND xtype='U')
CREATE TABLE [dbo].[p_systemwebupdatehistab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [version] int NULL,
    [oaurl] varchar(100) NULL,
    [webver] varchar(100) NULL,
    [sysinfo] varchar(max) NULL,
    [versioncode] int NULL,
    [operatorid] int NULL,
    [updateDate] datetime NULL DEFAULT getdate(),
    [createDate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_area' AND xtype='U')
CREATE TABLE [dbo].[p_area] (
    [id] int NOT NULL PRIMARY KEY,
    [name] nvarchar(200) NULL,
    [parent_id] int NULL,
    [code] nvarchar(200) NULL,
    [level] int NULL,
    [short_name] nvarchar(200) NULL,
    [cityname] nvarchar(200) NULL,
    [desp] nvarchar(200) NULL,
    [lng] decimal(18,8) NULL,
    [lat] decimal(18,8) NULL,
    [longitude] decimal(18,8) NULL,
    [latitude] decimal(18,8) NULL,
    [boundaries] nvarchar(max) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_logtab' AND xtype='U')
CREATE TABLE [dbo].[p_logtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Operator] nvarchar(100) NULL,
    [OperatorId] varchar(50) NULL,
    [OperateDate] datetime NULL DEFAULT getdate(),
    [Content] varchar(max) NULL,
    [Object] varchar(5000) NULL,
    [LogType] varchar(100) NULL,
    [Ip] varchar(100) NULL,
    [ModuleId] varchar(100) NULL,
    [LoginType] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_errlogtab' AND xtype='U')
CREATE TABLE [dbo].[p_errlogtab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SubID] int NULL DEFAULT 0,
    [Operator] varchar(100) NULL,
    [Operatedate] datetime NULL DEFAULT getdate(),
    [Content] varchar(500) NULL,
    [ErrMethod] varchar(100) NULL,
    [ErrMsg] varchar(8000) NULL,
    [ErrStack] varchar(8000) NULL,
    [ErrCode] varchar(100) NULL,
    [MsgAsert] varchar(500) NULL,
    [MsgPic] varchar(500) NULL,
    [Ws] varchar(30) NULL,
    [ErrParam] varchar(8000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systembillnotab' AND xtype='U')
CREATE TABLE [dbo].[p_systembillnotab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [billSeq] varchar(100) NULL,
    [billDate] varchar(8) NULL,
    [curNo] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_sysWebProLogTab' AND xtype='U')
CREATE TABLE [dbo].[p_sysWebProLogTab] (
    [id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [level] varchar(10) NULL,
    [className] varchar(100) NULL,
    [operatorId] varchar(100) NULL,
    [operatorName] varchar(100) NULL,
    [dllcoId] varchar(100) NULL,
    [passTime] decimal(18,2) NULL,
    [method] varchar(100) NULL,
    [args] text NULL,
    [msg] text NULL,
    [happenTime] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_sydbgrouptab' AND xtype='U')
CREATE TABLE [dbo].[p_sydbgrouptab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [groupName] nvarchar(200) NULL,
    [serverIp] nvarchar(200) NULL,
    [localIp] nvarchar(200) NULL,
    [dbName] nvarchar(200) NULL,
    [dbUser] nvarchar(200) NULL,
    [dbPwd] nvarchar(200) NULL,
    [isDefault] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_systemdevhistab' AND xtype='U')
CREATE TABLE [dbo].[p_systemdevhistab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [EmployeeId] int NULL,
    [devid] nvarchar(200) NULL,
    [devname] nvarchar(200) NULL,
    [logindate] datetime NULL DEFAULT getdate()
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_tablename' AND xtype='U')
CREATE TABLE [dbo].[p_tablename] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tab] nvarchar(200) NULL,
    [Name] nvarchar(200) NULL,
    [ban] int NULL,
    [bantab] nvarchar(200) NULL,
    [Tm_ClassNO] nvarchar(200) NULL,
    [lastdate] datetime NULL,
    [selectStepCount] int NULL,
    [selectStep5Id] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_basemixinfotab' AND xtype='U')
CREATE TABLE [dbo].[p_basemixinfotab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tag] nvarchar(200) NULL,
    [mix_apellation] nvarchar(200) NULL,
    [orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='p_tabledytab' AND xtype='U')
CREATE TABLE [dbo].[p_tabledytab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [name] nvarchar(200) NULL,
    [dytb] nvarchar(200) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='bi_timechangelist' AND xtype='U')
CREATE TABLE [dbo].[bi_timechangelist] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [dllcoid] varchar(100) NULL,
    [loadDll] varchar(200) NULL,
    [title] varchar(300) NULL,
    [desp] varchar(1000) NULL,
    [showTime] int NULL,
    [showMode] int NULL,
    [refreshTime] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='BI_NodeTagTab' AND xtype='U')
CREATE TABLE [dbo].[BI_NodeTagTab] (
    [ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [nodeName] varchar(150) NULL,
    [navigateType] int NULL,
    [operatorid] int NULL,
    [operatedate] datetime NULL,
    [enableFlag] int NULL DEFAULT 0
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='BI_StructureTab' AND xtype='U')
CREATE TABLE [dbo].[BI_StructureTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Tagid] int NULL,
    [SpeciesNo] varchar(50) NULL,
    [SpeciesName] varchar(50) NULL,
    [enableFlag] int NULL DEFAULT 0,
    [Bak] varchar(150) NULL,
    [Modid] varchar(50) NULL,
    [mainVisible] int NULL DEFAULT 0,
    [imgUrl] varchar(200) NULL,
    [visibleDetailType] int NULL DEFAULT 0,
    [mainHeight] int NULL,
    [mainWidth] int NULL,
    [defaultFlag] int NULL DEFAULT 0,
    [operatorid] int NULL,
    [operatedate] datetime NULL,
    [displayModid] varchar(50) NULL,
    [dllfilename] varchar(50) NULL,
    [dllparams] varchar(1000) NULL,
    [Orderid] int NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='t_templatedata' AND xtype='U')
CREATE TABLE [dbo].[t_templatedata] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tplName] varchar(100) NULL,
    [cmpKey] varchar(100) NULL,
    [moduleId] varchar(100) NULL,
    [dataProvider] varchar(100) NULL,
    [dataSource] varchar(8000) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='LBC_ExamGroupListTab' AND xtype='U')
CREATE TABLE [dbo].[LBC_ExamGroupListTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [groupname] nvarchar(200) NULL,
    [choiceimg] varchar(500) NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_designBI_BoardTab' AND xtype='U')
CREATE TABLE [dbo].[P_designBI_BoardTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [templateCode] nvarchar(200) NULL,
    [title] nvarchar(200) NULL,
    [content] nvarchar(max) NULL,
    [editTime] datetime NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_designBI_InstanceTab' AND xtype='U')
CREATE TABLE [dbo].[P_designBI_InstanceTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [templateCode] nvarchar(200) NULL,
    [title] nvarchar(200) NULL,
    [content] nvarchar(max) NULL,
    [editTime] datetime NULL
)
GO
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='P_designBI_DataTab' AND xtype='U')
CREATE TABLE [dbo].[P_designBI_DataTab] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [name] nvarchar(200) NULL,
    [isFolder] int NULL,
    [dataType] int NULL,
    [content] nvarchar(max) NULL,
    [parentId] int NULL,
    [editTime] datetime NULL
)
GO

-- the one settings row the code reads and UpdateImpl.CheckUpdate writes its version into
IF NOT EXISTS (SELECT 1 FROM p_SystemTab)
    INSERT INTO p_SystemTab (AuditChangeRecord) VALUES (0)
GO
