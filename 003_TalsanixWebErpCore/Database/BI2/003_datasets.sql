-- BI2 数据：数据连接（加密 DSN）、数据集、数据集发布版本、文件导入记录。
-- 名称唯一索引以 UX_P_BI2_ 开头：BigScreenDataService.MapUniqueName 据此报告“名称已存在”；归档的行不参与。
IF OBJECT_ID(N'dbo.P_BI2_DataSource', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_DataSource
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_DataSource PRIMARY KEY,
        DataSourceId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NOT NULL,
        Name nvarchar(200) NOT NULL,
        SourceType nvarchar(32) NOT NULL,
        ConfigJson nvarchar(max) NULL,
        EncryptedSecret varbinary(max) NULL,
        KeyVersion nvarchar(64) NULL,
        IsEnabled bit NOT NULL CONSTRAINT DF_P_BI2_DataSource_IsEnabled DEFAULT 1,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_DataSource_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_DataSource_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_DataSource_DataSourceId ON dbo.P_BI2_DataSource (DataSourceId);
    CREATE UNIQUE INDEX UX_P_BI2_DataSource_TeamId_Name ON dbo.P_BI2_DataSource (TeamId, Name) WHERE ArchivedAt IS NULL;
END;

-- DatasetType：SQL / STORED_PROCEDURE / FILE / ERP；BI 模块控件的数据集名称为 __BI2_MODULE__:模块编码:控件 id。
IF OBJECT_ID(N'dbo.P_BI2_Dataset', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_Dataset
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_Dataset PRIMARY KEY,
        DatasetId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NOT NULL,
        DataSourceId bigint NULL CONSTRAINT FK_P_BI2_Dataset_DataSource REFERENCES dbo.P_BI2_DataSource (Id),
        Name nvarchar(200) NOT NULL,
        DatasetType nvarchar(32) NOT NULL,
        DraftRevision bigint NOT NULL CONSTRAINT DF_P_BI2_Dataset_DraftRevision DEFAULT 0,
        DraftDefinitionJson nvarchar(max) NOT NULL,
        PublishedVersionNo int NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Dataset_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_Dataset_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_Dataset_DatasetId ON dbo.P_BI2_Dataset (DatasetId);
    CREATE UNIQUE INDEX UX_P_BI2_Dataset_TeamId_Name ON dbo.P_BI2_Dataset (TeamId, Name) WHERE ArchivedAt IS NULL;
END;

IF OBJECT_ID(N'dbo.P_BI2_DatasetVersion', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_DatasetVersion
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_DatasetVersion PRIMARY KEY,
        DatasetVersionId uniqueidentifier NOT NULL,
        DatasetId bigint NOT NULL CONSTRAINT FK_P_BI2_DatasetVersion_Dataset REFERENCES dbo.P_BI2_Dataset (Id),
        VersionNo int NOT NULL,
        DefinitionJson nvarchar(max) NOT NULL,
        SchemaJson nvarchar(max) NULL,
        ParameterSchemaJson nvarchar(max) NULL,
        Checksum binary(32) NOT NULL,
        PublishedBy nvarchar(64) NOT NULL,
        PublishedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_DatasetVersion_PublishedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_P_BI2_DatasetVersion_DatasetVersionId ON dbo.P_BI2_DatasetVersion (DatasetVersionId);
    CREATE UNIQUE INDEX UX_P_BI2_DatasetVersion_DatasetId_VersionNo ON dbo.P_BI2_DatasetVersion (DatasetId, VersionNo);
END;

-- 文件数据集导入：数据写入运行时创建的 P_BI2_F_<数据集>_<版本> 表；发布前 DatasetVersionId 为空。
IF OBJECT_ID(N'dbo.P_BI2_FileImport', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_FileImport
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_FileImport PRIMARY KEY,
        FileImportId uniqueidentifier NOT NULL,
        DatasetId bigint NOT NULL CONSTRAINT FK_P_BI2_FileImport_Dataset REFERENCES dbo.P_BI2_Dataset (Id),
        DatasetVersionId bigint NULL CONSTRAINT FK_P_BI2_FileImport_DatasetVersion REFERENCES dbo.P_BI2_DatasetVersion (Id),
        IntendedVersionNo int NOT NULL,
        OriginalFileName nvarchar(260) NOT NULL,
        StoredFileName nvarchar(260) NOT NULL,
        PhysicalTableName nvarchar(128) NOT NULL,
        [RowCount] int NOT NULL,
        FileSizeBytes bigint NOT NULL,
        FileChecksum binary(32) NOT NULL,
        ImportedBy nvarchar(64) NOT NULL,
        ImportedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_FileImport_ImportedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX UX_P_BI2_FileImport_FileImportId ON dbo.P_BI2_FileImport (FileImportId);
    CREATE UNIQUE INDEX UX_P_BI2_FileImport_DatasetId_IntendedVersionNo ON dbo.P_BI2_FileImport (DatasetId, IntendedVersionNo);
END;
