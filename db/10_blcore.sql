-- Tables of the business-layer core (src/BusinessLayer/BusinessCore.cs and its companions):
-- accounts and sessions, languages, countries, currencies of the sample shop, global settings,
-- the stored-value table, delivery/payment methods, price lists, the licence and failed logins,
-- with the sample rows of a small shop (the Guest account, languages cs/en, currencies CZK/EUR,
-- a few countries, the Server nest).

-- ==== Languages and countries ====

-- Currencies (dbo.Currency, sample rows in 90_sample.sql) are referred to by their code here.

-- A language; strUniqueID is the upper-case ID the shop switches on ("CS", "EN").
CREATE TABLE dbo.Language (
    intIDLanguage INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strCode NVARCHAR(10) NOT NULL,
    strUniqueID NVARCHAR(10) NOT NULL,
    strExternalID NVARCHAR(50) NULL,
    strName NVARCHAR(100) NOT NULL,
    strCurrencyCode NVARCHAR(10) NULL,
    bitDefault BIT NOT NULL DEFAULT 0,
    intOrder INT NOT NULL DEFAULT 0
)
GO

-- Currencies a visitor may use with a language.
CREATE TABLE dbo.LanguageCurrency (
    intIDLanguage INT NOT NULL,
    strCurrencyCode NVARCHAR(10) NOT NULL,
    intOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (intIDLanguage, strCurrencyCode)
)
GO

-- A country; strTextCode is ISO 3166 alpha-2, strExternalID ISO alpha-3.
CREATE TABLE dbo.Country (
    intIDCountry INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strTextCode NVARCHAR(2) NOT NULL,
    strExternalID NVARCHAR(50) NULL,
    strName NVARCHAR(100) NOT NULL,
    strCurrencyCode NVARCHAR(10) NULL,
    intIDDefaultLanguage INT NULL,
    bitEnabled BIT NOT NULL DEFAULT 1,
    bitDefault BIT NOT NULL DEFAULT 0,
    intOrder INT NOT NULL DEFAULT 0
)
GO

-- Languages used in a country, in order.
CREATE TABLE dbo.CountryLanguage (
    intIDCountry INT NOT NULL,
    intIDLanguage INT NOT NULL,
    intOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (intIDCountry, intIDLanguage)
)
GO

-- ==== Accounts and sessions ====

-- The person or firm of an account (intSubjectType 0 person, 1 firm) with its VAT ID
-- verification (intTaxIDVerificationState: EnumTaxIDVerificationState, intTaxPayerVerification:
-- EnumTaxPayerVerificationLevel or -1 rejected) and its addresses.
CREATE TABLE dbo.Subject (
    intIDSubject INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intSubjectType INT NOT NULL DEFAULT 0,
    strFirstName NVARCHAR(100) NULL,
    strLastName NVARCHAR(100) NULL,
    strEmail NVARCHAR(200) NULL,
    strPhone NVARCHAR(50) NULL,
    strCompanyName NVARCHAR(200) NULL,
    strCompanyID NVARCHAR(50) NULL,
    strTaxID NVARCHAR(50) NULL,
    strVerifiedTaxID NVARCHAR(50) NULL,
    intTaxIDVerificationState INT NOT NULL DEFAULT 0,
    intTaxPayerVerification INT NOT NULL DEFAULT 0,
    datTaxPayerVerifiedOn DATETIME NULL,
    intIDFirmAddress INT NULL,
    intIDInvoiceAddress INT NULL,
    intIDContactAddress INT NULL,
    intIDDeliveryAddress INT NULL
)
GO

CREATE TABLE dbo.Address (
    intIDAddress INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strFirmName NVARCHAR(200) NULL,
    strFirstName NVARCHAR(100) NULL,
    strLastName NVARCHAR(100) NULL,
    strStreet NVARCHAR(200) NULL,
    strStreetNo NVARCHAR(20) NULL,
    strStreetNo2 NVARCHAR(20) NULL,
    strCity NVARCHAR(100) NULL,
    strZipCode NVARCHAR(20) NULL,
    intIDCountry INT NULL,
    strEmail NVARCHAR(200) NULL,
    strPhone NVARCHAR(50) NULL,
    strTaxID NVARCHAR(50) NULL,
    strVerifiedTaxID NVARCHAR(50) NULL,
    intTaxIDVerificationState INT NOT NULL DEFAULT 0,
    intTaxPayerVerification INT NOT NULL DEFAULT 0,
    datTaxPayerVerifiedOn DATETIME NULL
)
GO

-- A user account; the password is stored as hex SHA-256 of salt + password.
CREATE TABLE dbo.Account (
    intIDAccount INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strUsername NVARCHAR(100) NOT NULL,
    strPasswordSalt NVARCHAR(64) NOT NULL,
    strPasswordHash NVARCHAR(64) NOT NULL,
    strEmail NVARCHAR(200) NULL,
    intIDRole INT NOT NULL DEFAULT 1,
    intIDLanguage INT NULL,
    intIDCurrency INT NULL,
    intIDSubject INT NULL,
    bitAnonymous BIT NOT NULL DEFAULT 0,
    bitDealer BIT NOT NULL DEFAULT 0,
    bitHasOnlyEndPrices BIT NOT NULL DEFAULT 0,
    bitEnabled BIT NOT NULL DEFAULT 1,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

CREATE TABLE dbo.AccountGroup (
    intIDAccountGroup INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    intIDRightsHolder INT NOT NULL DEFAULT 0
)
GO

CREATE TABLE dbo.AccountInGroup (
    intIDAccount INT NOT NULL,
    intIDAccountGroup INT NOT NULL,
    PRIMARY KEY (intIDAccount, intIDAccountGroup)
)
GO

-- A login session; bitActive = 0 once logged out.
CREATE TABLE dbo.Session (
    intIDSession INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDAccount INT NOT NULL,
    intIDNest INT NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    datLastAccessOn DATETIME NOT NULL DEFAULT (GetDate()),
    bitActive BIT NOT NULL DEFAULT 1,
    datLoggedOutOn DATETIME NULL
)
GO

-- Who works on the database in background work (BusinessCore.RegisterDBSessionContext).
CREATE TABLE dbo.DBSessionContext (
    intIDDBSessionContext INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDSession INT NOT NULL,
    intIDAccount INT NOT NULL,
    datRegisteredOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

CREATE PROCEDURE dbo.sp_register_DBSessionContext
    @intIDSession INT,
    @intIDAccount INT
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.DBSessionContext (intIDSession, intIDAccount, datRegisteredOn)
    VALUES (@intIDSession, @intIDAccount, GetDate())
END
GO

-- Failed logins for the login protector (BaseLoginProtector).
CREATE TABLE dbo.LoginFailure (
    intIDLoginFailure INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strKind NVARCHAR(50) NOT NULL,
    strLogin NVARCHAR(200) NOT NULL,
    strIPAddress NVARCHAR(50) NOT NULL,
    datFailedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- ==== Settings and stored values ====

-- Global settings: key/value pairs grouped in sections (PRICESETTING, DELIVERYTIME, CSPSETTING, ...).
CREATE TABLE dbo.GlobalSett (
    intIDGlobalSett INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strSection NVARCHAR(100) NOT NULL,
    strKey NVARCHAR(100) NOT NULL,
    strValue NVARCHAR(4000) NULL,
    datChangedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- Values the server stores for itself (last runs, results, versions).
CREATE TABLE dbo.SVRGarbage (
    strKey NVARCHAR(200) NOT NULL PRIMARY KEY,
    strValue NVARCHAR(MAX) NULL,
    datChangedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- ==== Delivery, payment, price lists ====

CREATE TABLE dbo.DeliveryMethod (
    intIDDeliveryMethod INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    bitEnabled BIT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.PaymentMethod (
    intIDPaymentMethod INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    bitEnabled BIT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.PriceList (
    intIDPriceList INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strName NVARCHAR(200) NOT NULL,
    strCurrencyCode NVARCHAR(10) NOT NULL,
    bitEnabled BIT NOT NULL DEFAULT 1
)
GO

-- ==== Licence ====

-- The shop's licence: restrictions as "name=value" lines, signed by the vendor. No licence ships
-- with the shop; without a valid one it runs in demo mode.
CREATE TABLE dbo.Licence (
    intIDLicence INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strLicenceNumber NVARCHAR(100) NOT NULL,
    strRestrictions NVARCHAR(MAX) NULL,
    strSignature NVARCHAR(MAX) NULL,
    datIssuedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- ==== Sample rows ====
-- (dbo.Currency and dbo.Role are 00_schema tables: their rows are in 90_sample.sql)

-- the nest of the shop server (ShopManager binds every session to it)
INSERT INTO dbo.Nest (strTextID, strName) SELECT 'Server', 'Server' WHERE NOT EXISTS (SELECT 1 FROM dbo.Nest WHERE strTextID = 'Server')
GO

-- languages (IDs 1 cs, 2 en)
INSERT INTO dbo.Language (strCode, strUniqueID, strExternalID, strName, strCurrencyCode, bitDefault, intOrder) VALUES ('cs', 'CS', 'cs', N'Čeština', 'CZK', 1, 1)
GO
INSERT INTO dbo.Language (strCode, strUniqueID, strExternalID, strName, strCurrencyCode, bitDefault, intOrder) VALUES ('en', 'EN', 'en', N'English', 'EUR', 0, 2)
GO
INSERT INTO dbo.LanguageCurrency (intIDLanguage, strCurrencyCode, intOrder) VALUES (1, 'CZK', 1)
GO
INSERT INTO dbo.LanguageCurrency (intIDLanguage, strCurrencyCode, intOrder) VALUES (1, 'EUR', 2)
GO
INSERT INTO dbo.LanguageCurrency (intIDLanguage, strCurrencyCode, intOrder) VALUES (2, 'EUR', 1)
GO
INSERT INTO dbo.LanguageCurrency (intIDLanguage, strCurrencyCode, intOrder) VALUES (2, 'CZK', 2)
GO

-- countries (IDs 1 CZ, 2 SK, 3 DE, 4 AT, 5 PL, 6 US)
INSERT INTO dbo.Country (strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault, intOrder) VALUES ('CZ', 'CZE', N'Česká republika', 'CZK', 1, 1, 1, 1)
GO
INSERT INTO dbo.Country (strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault, intOrder) VALUES ('SK', 'SVK', N'Slovensko', 'EUR', 1, 1, 0, 2)
GO
INSERT INTO dbo.Country (strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault, intOrder) VALUES ('DE', 'DEU', N'Deutschland', 'EUR', 2, 1, 0, 3)
GO
INSERT INTO dbo.Country (strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault, intOrder) VALUES ('AT', 'AUT', N'Österreich', 'EUR', 2, 1, 0, 4)
GO
INSERT INTO dbo.Country (strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault, intOrder) VALUES ('PL', 'POL', N'Polska', NULL, 2, 1, 0, 5)
GO
INSERT INTO dbo.Country (strTextCode, strExternalID, strName, strCurrencyCode, intIDDefaultLanguage, bitEnabled, bitDefault, intOrder) VALUES ('US', 'USA', N'United States', NULL, 2, 0, 0, 6)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (1, 1, 1)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (1, 2, 2)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (2, 1, 1)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (2, 2, 2)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (3, 2, 1)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (4, 2, 1)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (5, 2, 1)
GO
INSERT INTO dbo.CountryLanguage (intIDCountry, intIDLanguage, intOrder) VALUES (6, 2, 1)
GO

-- the anonymous visitor account (ID 1): user Guest, password guest
INSERT INTO dbo.Account (strUsername, strPasswordSalt, strPasswordHash, strEmail, intIDRole, intIDLanguage, intIDCurrency, intIDSubject, bitAnonymous, bitDealer, bitHasOnlyEndPrices, bitEnabled, datCreatedOn)
VALUES ('Guest', '7f3c2a91e4b05d68', '92fe3cc5c77f9c499b4cfb5315cf866bcaa1f7ee51ff0a4acfe7b81be399fa44', NULL, 1, NULL, NULL, NULL, 1, 0, 0, 1, GetDate())
GO

-- delivery and payment methods
INSERT INTO dbo.DeliveryMethod (strUniqueID, strName, bitEnabled) VALUES ('POST', N'Česká pošta', 1)
GO
INSERT INTO dbo.DeliveryMethod (strUniqueID, strName, bitEnabled) VALUES ('PICKUP', N'Osobní odběr', 1)
GO
INSERT INTO dbo.PaymentMethod (strUniqueID, strName, bitEnabled) VALUES ('TRANSFER', N'Bankovní převod', 1)
GO
INSERT INTO dbo.PaymentMethod (strUniqueID, strName, bitEnabled) VALUES ('CASH', N'Dobírka', 1)
GO

-- one price list in CZK
INSERT INTO dbo.PriceList (strName, strCurrencyCode, bitEnabled) VALUES (N'Základní ceník', 'CZK', 1)
GO

-- global settings
INSERT INTO dbo.GlobalSett (strSection, strKey, strValue, datChangedOn) VALUES ('PRICESETTING', 'DefaultCurrency', 'CZK', GetDate())
GO
INSERT INTO dbo.GlobalSett (strSection, strKey, strValue, datChangedOn) VALUES ('PRICESETTING', 'TaxPayerVerificationLevel', 'TAXID', GetDate())
GO
INSERT INTO dbo.GlobalSett (strSection, strKey, strValue, datChangedOn) VALUES ('DELIVERYTIME', 'InStockDays', '1', GetDate())
GO
INSERT INTO dbo.GlobalSett (strSection, strKey, strValue, datChangedOn) VALUES ('DELIVERYTIME', 'OutOfStockDays', '7', GetDate())
GO
-- custom pages' inline scripts and styles get the request's CSP nonce (their processed copies)
INSERT INTO dbo.GlobalSett (strSection, strKey, strValue, datChangedOn) VALUES ('CSPSETTING', 'CustomPages', 'NonceWithExternalScripts', GetDate())
GO
