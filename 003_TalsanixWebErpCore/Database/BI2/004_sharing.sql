-- BI2 分享与审计：大屏分享链接（令牌 SHA-256、PBKDF2 密码）、审计日志、外部请求白名单。
IF OBJECT_ID(N'dbo.P_BI2_ShareLink', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ShareLink
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ShareLink PRIMARY KEY,
        ShareLinkId uniqueidentifier NOT NULL,
        ScreenId bigint NOT NULL CONSTRAINT FK_P_BI2_ShareLink_Screen REFERENCES dbo.P_BI2_Screen (Id),
        VersionNo int NOT NULL,
        TokenHash binary(32) NOT NULL,
        PasswordHash varbinary(64) NULL,
        PasswordSalt varbinary(64) NULL,
        ExpiresAt datetime2(3) NULL,
        RevokedAt datetime2(3) NULL,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ShareLink_CreatedAt DEFAULT SYSUTCDATETIME(),
        AccessCount bigint NOT NULL CONSTRAINT DF_P_BI2_ShareLink_AccessCount DEFAULT 0,
        LastAccessAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_ShareLink_ShareLinkId ON dbo.P_BI2_ShareLink (ShareLinkId);
    CREATE UNIQUE INDEX UX_P_BI2_ShareLink_TokenHash ON dbo.P_BI2_ShareLink (TokenHash);
END;

-- 匿名分享访问时 UserId 为空。
IF OBJECT_ID(N'dbo.P_BI2_AuditLog', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_AuditLog
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_AuditLog PRIMARY KEY,
        RequestId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NULL,
        UserId nvarchar(64) NULL,
        UserName nvarchar(128) NULL,
        Action nvarchar(64) NOT NULL,
        ResourceType nvarchar(32) NOT NULL,
        ResourceId uniqueidentifier NULL,
        Success bit NOT NULL,
        ErrorCode nvarchar(64) NULL,
        DetailJson nvarchar(max) NULL,
        IpAddress nvarchar(64) NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_AuditLog_CreatedAt DEFAULT SYSUTCDATETIME()
    );
END;

IF OBJECT_ID(N'dbo.P_BI2_ExternalOrigin', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.P_BI2_ExternalOrigin
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_P_BI2_ExternalOrigin PRIMARY KEY,
        ExternalOriginId uniqueidentifier NOT NULL,
        TeamId nvarchar(64) NOT NULL,
        Name nvarchar(200) NOT NULL,
        Origin nvarchar(512) NOT NULL,
        AllowedMethodsJson nvarchar(max) NOT NULL,
        AllowedHeadersJson nvarchar(max) NOT NULL,
        Enabled bit NOT NULL CONSTRAINT DF_P_BI2_ExternalOrigin_Enabled DEFAULT 1,
        Revision bigint NOT NULL CONSTRAINT DF_P_BI2_ExternalOrigin_Revision DEFAULT 0,
        CreatedBy nvarchar(64) NOT NULL,
        CreatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ExternalOrigin_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedBy nvarchar(64) NOT NULL,
        UpdatedAt datetime2(3) NOT NULL CONSTRAINT DF_P_BI2_ExternalOrigin_UpdatedAt DEFAULT SYSUTCDATETIME(),
        ArchivedAt datetime2(3) NULL
    );
    CREATE UNIQUE INDEX UX_P_BI2_ExternalOrigin_ExternalOriginId ON dbo.P_BI2_ExternalOrigin (ExternalOriginId);
END;
