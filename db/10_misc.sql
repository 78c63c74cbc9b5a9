-- Tables of the Misc layer (src/Misc): the message log written by Misc.Logging.LogObject.

CREATE TABLE dbo.Log_Messages (
    intIDRow INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    datDateTime DATETIME NOT NULL DEFAULT (GetDate()),
    strLogFile NVARCHAR(50) NOT NULL,
    intPriority INT NOT NULL,
    intRequestType INT NOT NULL DEFAULT 0,
    intIDProfile INT NOT NULL DEFAULT 0,
    intIDAccount INT NOT NULL DEFAULT 0,
    strMessage NVARCHAR(4000) NULL,
    strDescription NVARCHAR(MAX) NULL
)
GO
