-- BI 模块（智报）：ERP 模块（p_systemDlltab）+ GoView 大屏 + 控件绑定，发布记录与查询快照。
-- P_BI2_Module.ScreenId 为 P_BI2_Screen.ScreenId（guid）；P_BI2_ModuleComponent.DatasetId 为 P_BI2_Dataset.DatasetId（guid）。
IF OBJECT_ID(N'dbo.P_BI2_Module', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_Module
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_Module PRIMARY KEY,
        ModuleId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NOT NULL,
        DllCoid varchar(20) NOT NULL,
        ScreenId uniqueidentifier NOT NULL,
        ServerId int NOT NULL,
        MenuId int NULL,
        Status tinyint NOT NULL CONSTRAINT DF_P_BI2_Module_Status DEFAULT 0,
        PublishedVersionNo int NULL,
        MenuShareLinkId uniqueidentifier NULL,
        TemplateSourceScope nvarchar(16) NULL,
        TemplateSourceId uniqueidentifier NULL,
        TemplateSourceVersionNo int NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Module_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Module_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_Module_ModuleId ON dbo.P_BI2_Module (ModuleId);
    CREATE UNIQUE INDEX UX_P_BI2_Module_DllCoid ON dbo.P_BI2_Module (DllCoid);
    CREATE UNIQUE INDEX UX_P_BI2_Module_ScreenId ON dbo.P_BI2_Module (ScreenId);
END;

-- BindingState：0 草稿 / 1 已发布 / 2 已停用；DetailId 为 p_systemDlltabDetail.id。
IF OBJECT_ID(N'dbo.P_BI2_ModuleComponent', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ModuleComponent
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ModuleComponent PRIMARY KEY,
        ComponentBindingId uniqueidentifier NOT NULL,
        ModuleId bigint NOT NULL CONSTRAINT FK_P_BI2_ModuleComponent_Module REFERENCES dbo.P_BI2_Module (Id),
        ComponentId nvarchar(128) NOT NULL,
        ComponentLibrary nvarchar(160) NULL,
        DetailId int NOT NULL,
        DatasetId uniqueidentifier NOT NULL,
        BindingState tinyint NOT NULL CONSTRAINT DF_P_BI2_ModuleComponent_BindingState DEFAULT 0,
        RequiresPreview bit NOT NULL CONSTRAINT DF_P_BI2_ModuleComponent_RequiresPreview DEFAULT 0,
        LastPreviewedAt datetime2(3) NULL,
        DisabledAt datetime2(3) NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ModuleComponent_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ModuleComponent_UpdatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_P_BI2_ModuleComponent_ComponentBindingId ON dbo.P_BI2_ModuleComponent (ComponentBindingId);
END;

IF OBJECT_ID(N'dbo.P_BI2_ModulePublication', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ModulePublication
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ModulePublication PRIMARY KEY,
        PublicationId uniqueidentifier NOT NULL,
        ModuleId bigint NOT NULL CONSTRAINT FK_P_BI2_ModulePublication_Module REFERENCES dbo.P_BI2_Module (Id),
        VersionNo int NOT NULL,
        ScreenVersionId uniqueidentifier NOT NULL,
        MenuId int NULL,
        Checksum binary(32) NOT NULL,
        PublishedBy nvarchar(64) NOT NULL,
        PublishedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ModulePublication_PublishedAt DEFAULT SYSUTCDATETIME(),
        ReleaseNote nvarchar(500) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_ModulePublication_PublicationId ON dbo.P_BI2_ModulePublication (PublicationId);
    CREATE UNIQUE INDEX UX_P_BI2_ModulePublication_ModuleId_VersionNo ON dbo.P_BI2_ModulePublication (ModuleId, VersionNo);
END;

-- QueryKind：MAIN（主查询，无控件绑定）/ DETAIL（控件明细查询）。
IF OBJECT_ID(N'dbo.P_BI2_ModuleQuerySnapshot', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ModuleQuerySnapshot
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ModuleQuerySnapshot PRIMARY KEY,
        QuerySnapshotId uniqueidentifier NOT NULL,
        PublicationId bigint NOT NULL CONSTRAINT FK_P_BI2_ModuleQuerySnapshot_ModulePublication REFERENCES dbo.P_BI2_ModulePublication (Id),
        QueryKey nvarchar(128) NOT NULL,
        QueryKind nvarchar(16) NOT NULL,
        ComponentBindingId bigint NULL CONSTRAINT FK_P_BI2_ModuleQuerySnapshot_ModuleComponent REFERENCES dbo.P_BI2_ModuleComponent (Id),
        ComponentId nvarchar(128) NULL,
        DetailId int NULL,
        DatasetId uniqueidentifier NULL,
        SqlText nvarchar(max) NOT NULL,
        ParameterSchemaJson nvarchar(max) NULL,
        OutputSchemaJson nvarchar(max) NULL,
        FieldRolesJson nvarchar(max) NULL,
        MasterRelationJson nvarchar(max) NULL,
        RefreshSeconds int NULL,
        Checksum binary(32) NOT NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_ModuleQuerySnapshot_QuerySnapshotId ON dbo.P_BI2_ModuleQuerySnapshot (QuerySnapshotId);
    CREATE UNIQUE INDEX UX_P_BI2_ModuleQuerySnapshot_PublicationId_QueryKey ON dbo.P_BI2_ModuleQuerySnapshot (PublicationId, QueryKey);
END;
