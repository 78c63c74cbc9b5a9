-- Module manager / tag manager registry (src/Modules/InShopModuleRegistryStore.cs):
-- disabled actions and tags (ACTION, TAG) and module/tag assembly files registered at run time
-- (MODULEFILE, TAGFILE; strName = full path of the file).
CREATE TABLE dbo.SMA_InShopModuleItemState (
    intIDItemState INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strItemType NVARCHAR(20) NOT NULL,
    strName NVARCHAR(400) NOT NULL,
    bitEnabled BIT NOT NULL DEFAULT 1
)
GO

-- Statistics logger (src/Modules/StatLog/Logger.cs): visitor actions.
CREATE TABLE dbo.StatActionLog (
    intIDStatActionLog INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    datLogged DATETIME NOT NULL,
    strAction NVARCHAR(200) NOT NULL,
    intIDItem INT NOT NULL DEFAULT 0,
    intIDAccount INT NOT NULL DEFAULT 0,
    strSessionID NVARCHAR(100) NULL,
    strIPAddress NVARCHAR(50) NULL,
    strUrl NVARCHAR(1000) NULL,
    strReferrer NVARCHAR(1000) NULL
)
GO

-- IPv4 ranges by country (numbers: a.b.c.d = a*16777216 + b*65536 + c*256 + d).
CREATE TABLE dbo.StatIPCountry (
    numIPFrom BIGINT NOT NULL,
    numIPTo BIGINT NOT NULL,
    strCountryCode NVARCHAR(10) NOT NULL
)
GO

-- Sample ranges: the documentation networks of RFC 5737.
INSERT INTO dbo.StatIPCountry (numIPFrom, numIPTo, strCountryCode) VALUES (3221225984, 3221226239, 'CZ')
INSERT INTO dbo.StatIPCountry (numIPFrom, numIPTo, strCountryCode) VALUES (3325256704, 3325256959, 'SK')
INSERT INTO dbo.StatIPCountry (numIPFrom, numIPTo, strCountryCode) VALUES (3405803776, 3405804031, 'DE')
GO

-- Outside services and the log of requests to them (src/BusinessLayer/Communication/CommRequests.cs).
CREATE TABLE dbo.CommService (
    intIDCommService INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strIdent NVARCHAR(50) NOT NULL,
    strName NVARCHAR(200) NULL,
    bitActive BIT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.CommRequest (
    intIDCommRequest INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDCommService INT NULL,
    intStatus INT NOT NULL DEFAULT 0,
    datDateCreated DATETIME NOT NULL,
    strRequest NVARCHAR(MAX) NULL,
    strResponse NVARCHAR(MAX) NULL
)
GO

INSERT INTO dbo.CommService (strIdent, strName, bitActive) VALUES ('BALIKOBOT', 'Balikobot', 1)
GO
