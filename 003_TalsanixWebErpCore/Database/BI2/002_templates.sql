-- BI2 模板：分组、模板（PERSONAL/TEAM/BUILTIN）、模板版本，以及全局模板中心。
IF OBJECT_ID(N'dbo.P_BI2_TemplateGroup', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_TemplateGroup
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_TemplateGroup PRIMARY KEY,
        GroupId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NOT NULL,
        Name nvarchar(200) NOT NULL,
        SortOrder int NOT NULL CONSTRAINT DF_P_BI2_TemplateGroup_SortOrder DEFAULT 0,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_TemplateGroup_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_TemplateGroup_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_TemplateGroup_GroupId ON dbo.P_BI2_TemplateGroup (GroupId);
END;

-- TeamId 为空表示内置模板（BUILTIN）；OriginScreenId 为独立大屏转换来的团队模板的原大屏。
IF OBJECT_ID(N'dbo.P_BI2_Template', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_Template
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_Template PRIMARY KEY,
        TemplateId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NULL,
        Name nvarchar(200) NOT NULL,
        SourceType nvarchar(16) NOT NULL,
        CurrentVersionNo int NOT NULL CONSTRAINT DF_P_BI2_Template_CurrentVersionNo DEFAULT 1,
        ThumbnailAssetId bigint NULL CONSTRAINT FK_P_BI2_Template_Asset REFERENCES dbo.P_BI2_Asset (Id),
        RequiresConfiguration bit NOT NULL CONSTRAINT DF_P_BI2_Template_RequiresConfiguration DEFAULT 0,
        GroupId bigint NULL CONSTRAINT FK_P_BI2_Template_TemplateGroup REFERENCES dbo.P_BI2_TemplateGroup (Id),
        OriginScreenId uniqueidentifier NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Template_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Template_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_Template_TemplateId ON dbo.P_BI2_Template (TemplateId);
END;

IF OBJECT_ID(N'dbo.P_BI2_TemplateVersion', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_TemplateVersion
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_TemplateVersion PRIMARY KEY,
        VersionId uniqueidentifier NOT NULL,
        TemplateId bigint NOT NULL CONSTRAINT FK_P_BI2_TemplateVersion_Template REFERENCES dbo.P_BI2_Template (Id),
        VersionNo int NOT NULL,
        SchemaVersion int NOT NULL,
        DocumentJson nvarchar(max) NOT NULL,
        Checksum binary(32) NOT NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_TemplateVersion_CreatedAt DEFAULT SYSUTCDATETIME(),
        ReleaseNote nvarchar(500) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_TemplateVersion_VersionId ON dbo.P_BI2_TemplateVersion (VersionId);
    CREATE UNIQUE INDEX UX_P_BI2_TemplateVersion_TemplateId_VersionNo ON dbo.P_BI2_TemplateVersion (TemplateId, VersionNo);
END;

-- 全局模板中心（跨账套）：CreatedBy/UpdatedBy 存放发布者标识（actorKey）。
IF OBJECT_ID(N'dbo.P_BI2_GlobalTemplate', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_GlobalTemplate
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_GlobalTemplate PRIMARY KEY,
        TemplateId uniqueidentifier NOT NULL,
        Name nvarchar(200) NOT NULL,
        CurrentVersionNo int NOT NULL CONSTRAINT DF_P_BI2_GlobalTemplate_CurrentVersionNo DEFAULT 1,
        ThumbnailPath nvarchar(500) NULL,
        RequiresConfiguration bit NOT NULL CONSTRAINT DF_P_BI2_GlobalTemplate_RequiresConfiguration DEFAULT 0,
        SourceTeamId nvarchar(64) NULL,
        SourceTemplateId uniqueidentifier NULL,
        CreatedBy nvarchar(200) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_GlobalTemplate_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(200) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_GlobalTemplate_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_GlobalTemplate_TemplateId ON dbo.P_BI2_GlobalTemplate (TemplateId);
END;

IF OBJECT_ID(N'dbo.P_BI2_GlobalTemplateVersion', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_GlobalTemplateVersion
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_GlobalTemplateVersion PRIMARY KEY,
        VersionId uniqueidentifier NOT NULL,
        TemplateId bigint NOT NULL CONSTRAINT FK_P_BI2_GlobalTemplateVersion_GlobalTemplate REFERENCES dbo.P_BI2_GlobalTemplate (Id),
        VersionNo int NOT NULL,
        SchemaVersion int NOT NULL,
        DocumentJson nvarchar(max) NOT NULL,
        Checksum binary(32) NOT NULL,
        CreatedBy nvarchar(200) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_GlobalTemplateVersion_CreatedAt DEFAULT SYSUTCDATETIME(),
        ReleaseNote nvarchar(500) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_GlobalTemplateVersion_VersionId ON dbo.P_BI2_GlobalTemplateVersion (VersionId);
    CREATE UNIQUE INDEX UX_P_BI2_GlobalTemplateVersion_TemplateId_VersionNo ON dbo.P_BI2_GlobalTemplateVersion (TemplateId, VersionNo);
END;
