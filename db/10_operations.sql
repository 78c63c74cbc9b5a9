-- Tables of the shop operations area (src/BusinessLayer/Operations, TempProductReservations,
-- ParcelServices): temporary reservation rules, parcel services and the combined-properties
-- precalculation, with sample rows of a small shop.

-- ==== Temporary product reservations: rules ====

-- One rule: for which product (NULL = all) and visitors (bitForAnonymous NULL = all, 1 = only
-- anonymous, 0 = only logged-in) stock is reserved on adding to the cart, for how many minutes,
-- and whether the cart item is removed when the reservation expires. Reservations are on when
-- at least one rule is enabled; a product rule wins over a rule for all, then intPriority.
CREATE TABLE dbo.TempProductReservationSetting (
    intIDSetting INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    bitEnabled BIT NOT NULL DEFAULT 1,
    intIDProduct INT NULL,
    bitForAnonymous BIT NULL,
    intValidityMinutes INT NOT NULL DEFAULT 30,
    bitRemoveFromCartOnExpire BIT NOT NULL DEFAULT 0,
    intPriority INT NOT NULL DEFAULT 0
)
GO

-- ==== Parcel services ====

CREATE TABLE dbo.PS_ParcelService (
    intIDParcelService INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strIdent NVARCHAR(50) NOT NULL,
    strName NVARCHAR(200) NULL,
    bitActive BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE dbo.PS_ParcelServiceAttr (
    intIDParcelServiceAttr INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDParcelService INT NOT NULL,
    strName NVARCHAR(100) NOT NULL,
    strValue NVARCHAR(400) NULL
)
GO

CREATE TABLE dbo.PS_Carrier (
    intIDCarrier INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDParcelService INT NOT NULL,
    strCode NVARCHAR(50) NULL,
    strName NVARCHAR(200) NOT NULL
)
GO

-- intStatus: 0 = new, 1 = ordered, negative = failed (-1 = failed).
CREATE TABLE dbo.PS_DeliveringParcelSet (
    intIDParcelSet INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDCarrier INT NOT NULL,
    intStatus INT NOT NULL DEFAULT 0,
    strErrors NVARCHAR(MAX) NULL,
    bitIsClosed BIT NULL,
    datDateCreated DATETIME NOT NULL DEFAULT (GetDate()),
    datLastRequestOn DATETIME NULL
)
GO

-- intStatus: 0 = new, 1 = registered with the carrier, negative = failed.
CREATE TABLE dbo.PS_DeliveringParcel (
    intIDParcel INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDParcelSet INT NULL,
    intIDCarrier INT NOT NULL,
    intIDOrder INT NULL,
    intStatus INT NOT NULL DEFAULT 0,
    bitRegistered BIT NULL,
    datDateCreated DATETIME NOT NULL DEFAULT (GetDate()),
    datLastRequestOn DATETIME NULL
)
GO

-- ==== Combined properties precalculation ====

-- Precalculated product counts of property-value combinations (the param-search combined key)
-- per level; bitValid = 0 marks a combination to be computed again.
CREATE TABLE dbo.CombinedPropertyPrecalc (
    intIDRow INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDLevel INT NOT NULL,
    strCombinedPropertyKey NVARCHAR(400) NOT NULL,
    intProductCount INT NOT NULL DEFAULT 0,
    bitValid BIT NOT NULL DEFAULT 1,
    datPrecalculatedOn DATETIME NULL,
    datInvalidatedOn DATETIME NULL
)
GO

-- ==== Sample rows ====

INSERT INTO dbo.TempProductReservationSetting (bitEnabled, intIDProduct, bitForAnonymous, intValidityMinutes, bitRemoveFromCartOnExpire, intPriority)
VALUES (1, NULL, NULL, 30, 0, 0)
GO
INSERT INTO dbo.TempProductReservationSetting (bitEnabled, intIDProduct, bitForAnonymous, intValidityMinutes, bitRemoveFromCartOnExpire, intPriority)
VALUES (1, NULL, 1, 15, 1, 10)
GO

INSERT INTO dbo.PS_ParcelService (strIdent, strName, bitActive) VALUES ('BALIKOBOT', 'Balikobot', 1)
GO
INSERT INTO dbo.PS_ParcelServiceAttr (intIDParcelService, strName, strValue) VALUES (1, 'username', 'sample-shop')
GO
INSERT INTO dbo.PS_ParcelServiceAttr (intIDParcelService, strName, strValue) VALUES (1, 'api_key', 'sample-key')
GO

INSERT INTO dbo.PS_Carrier (intIDParcelService, strCode, strName) VALUES (1, 'cp', 'Ceska posta')
GO
INSERT INTO dbo.PS_Carrier (intIDParcelService, strCode, strName) VALUES (1, 'ppl', 'PPL')
GO

INSERT INTO dbo.PS_DeliveringParcelSet (intIDCarrier, intStatus, strErrors, bitIsClosed, datDateCreated, datLastRequestOn)
VALUES (1, 1, NULL, 1, DateAdd(day, -1, GetDate()), DateAdd(day, -1, GetDate()))
GO
INSERT INTO dbo.PS_DeliveringParcelSet (intIDCarrier, intStatus, strErrors, bitIsClosed, datDateCreated, datLastRequestOn)
VALUES (2, 1, NULL, 1, DateAdd(day, -2, GetDate()), DateAdd(day, -2, GetDate()))
GO

INSERT INTO dbo.PS_DeliveringParcel (intIDParcelSet, intIDCarrier, intIDOrder, intStatus, bitRegistered, datDateCreated, datLastRequestOn)
VALUES (1, 1, NULL, 1, 1, DateAdd(day, -1, GetDate()), DateAdd(day, -1, GetDate()))
GO
INSERT INTO dbo.PS_DeliveringParcel (intIDParcelSet, intIDCarrier, intIDOrder, intStatus, bitRegistered, datDateCreated, datLastRequestOn)
VALUES (2, 2, NULL, 1, 1, DateAdd(day, -2, GetDate()), DateAdd(day, -2, GetDate()))
GO
INSERT INTO dbo.PS_DeliveringParcel (intIDParcelSet, intIDCarrier, intIDOrder, intStatus, bitRegistered, datDateCreated, datLastRequestOn)
VALUES (NULL, 1, NULL, 1, 1, GetDate(), GetDate())
GO

INSERT INTO dbo.CombinedPropertyPrecalc (intIDLevel, strCombinedPropertyKey, intProductCount, bitValid, datPrecalculatedOn)
VALUES (1, '1:2', 3, 1, GetDate())
GO
INSERT INTO dbo.CombinedPropertyPrecalc (intIDLevel, strCombinedPropertyKey, intProductCount, bitValid, datPrecalculatedOn)
VALUES (1, '1:2|2:5', 1, 1, GetDate())
GO
