-- BI2 大屏：媒体资产、大屏、草稿、发布版本、编辑租约、GoView 迁移备份。
-- 由 UpdateImpl 升级步骤 1148 每次整体执行，须可重复执行（不含 GO）。
IF OBJECT_ID(N'dbo.P_BI2_Asset', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_Asset
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_Asset PRIMARY KEY,
        AssetId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NULL,
        OriginalFileName nvarchar(260) NOT NULL,
        StorageKey nvarchar(512) NOT NULL,
        MediaType nvarchar(100) NOT NULL,
        Extension nvarchar(16) NOT NULL,
        FileSizeBytes bigint NOT NULL,
        Sha256 binary(32) NOT NULL,
        Width int NULL,
        Height int NULL,
        Purpose nvarchar(32) NOT NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Asset_CreatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL,
        ArchivedBy nvarchar(64) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_Asset_AssetId ON dbo.P_BI2_Asset (AssetId);
END;

IF OBJECT_ID(N'dbo.P_BI2_Screen', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_Screen
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_Screen PRIMARY KEY,
        ScreenId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NOT NULL,
        Name nvarchar(200) NOT NULL,
        Status tinyint NOT NULL CONSTRAINT DF_P_BI2_Screen_Status DEFAULT 0,
        PublishedVersionNo int NULL,
        ThumbnailAssetId bigint NULL CONSTRAINT FK_P_BI2_Screen_Asset REFERENCES dbo.P_BI2_Asset (Id),
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Screen_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Screen_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_Screen_ScreenId ON dbo.P_BI2_Screen (ScreenId);
END;

IF OBJECT_ID(N'dbo.P_BI2_ScreenDraft', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ScreenDraft
    (
        ScreenId bigint NOT NULL CONSTRAINT PK_P_BI2_ScreenDraft PRIMARY KEY
            CONSTRAINT FK_P_BI2_ScreenDraft_Screen REFERENCES dbo.P_BI2_Screen (Id),
        Revision bigint NOT NULL CONSTRAINT DF_P_BI2_ScreenDraft_Revision DEFAULT 0,
        SchemaVersion int NOT NULL,
        DocumentJson nvarchar(max) NOT NULL,
        Checksum binary(32) NOT NULL,
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ScreenDraft_UpdatedAt DEFAULT SYSUTCDATETIME()
    );
END;

IF OBJECT_ID(N'dbo.P_BI2_ScreenVersion', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ScreenVersion
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ScreenVersion PRIMARY KEY,
        VersionId uniqueidentifier NOT NULL,
        ScreenId bigint NOT NULL CONSTRAINT FK_P_BI2_ScreenVersion_Screen REFERENCES dbo.P_BI2_Screen (Id),
        VersionNo int NOT NULL,
        SchemaVersion int NOT NULL,
        SourceRevision bigint NOT NULL,
        DocumentJson nvarchar(max) NOT NULL,
        DatasetManifestJson nvarchar(max) NULL,
        Checksum binary(32) NOT NULL,
        PublishedBy nvarchar(64) NOT NULL,
        PublishedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ScreenVersion_PublishedAt DEFAULT SYSUTCDATETIME(),
        ReleaseNote nvarchar(500) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_ScreenVersion_VersionId ON dbo.P_BI2_ScreenVersion (VersionId);
    CREATE UNIQUE INDEX UX_P_BI2_ScreenVersion_ScreenId_VersionNo ON dbo.P_BI2_ScreenVersion (ScreenId, VersionNo);
END;

-- 编辑租约：每个大屏一行（过期时间由 SQL 固定为 60 秒）。
IF OBJECT_ID(N'dbo.P_BI2_EditLease', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_EditLease
    (
        ScreenId bigint NOT NULL CONSTRAINT PK_P_BI2_EditLease PRIMARY KEY
            CONSTRAINT FK_P_BI2_EditLease_Screen REFERENCES dbo.P_BI2_Screen (Id),
        LeaseToken uniqueidentifier NOT NULL,
        HolderUserId nvarchar(64) NOT NULL,
        HolderUserName nvarchar(128) NULL,
        AcquiredAt datetime2(3) NOT NULL,
        LastRenewedAt datetime2(3) NOT NULL,
        ExpiresAt datetime2(3) NOT NULL,
        ClientInstanceId nvarchar(128) NULL
    );
END;

IF OBJECT_ID(N'dbo.P_BI2_ScreenMigrationBackup', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ScreenMigrationBackup
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ScreenMigrationBackup PRIMARY KEY,
        BackupId uniqueidentifier NOT NULL,
        ScreenId bigint NOT NULL CONSTRAINT FK_P_BI2_ScreenMigrationBackup_Screen REFERENCES dbo.P_BI2_Screen (Id),
        SourceRevision bigint NOT NULL,
        SourceSchemaVersion int NOT NULL,
        SourceDocumentJson nvarchar(max) NOT NULL,
        SourceChecksum binary(32) NOT NULL,
        MigratedRevision bigint NOT NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ScreenMigrationBackup_CreatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_P_BI2_ScreenMigrationBackup_BackupId ON dbo.P_BI2_ScreenMigrationBackup (BackupId);
END;
