-- Tables of the administration module's background actions (src/Modules/Modules/Admin):
-- pickup points of the parcel carriers (reloadpickuppoints), the reminders sent for abandoned
-- carts (RemindAbandonedCarts) and the variant sets made by the automatic grouping (DoGrouping).

-- A pickup point of a carrier (dbo.PS_Carrier), replaced on every reload of the carrier's list.
CREATE TABLE dbo.PS_PickupPoint (
    intIDPickupPoint INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDCarrier INT NOT NULL,
    strCode NVARCHAR(50) NOT NULL,
    strName NVARCHAR(200) NULL,
    strStreet NVARCHAR(200) NULL,
    strCity NVARCHAR(100) NULL,
    strZipCode NVARCHAR(20) NULL,
    strCountry NVARCHAR(10) NULL,
    numLatitude FLOAT NULL,
    numLongitude FLOAT NULL,
    datLoadedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- The reminder e-mail sent for an abandoned cart (one per cart).
CREATE TABLE dbo.CART_CartReminder (
    intIDCartReminder INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDCart INT NOT NULL,
    strEmail NVARCHAR(200) NOT NULL,
    datSentOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- A variant set (dbo.ProductBase of type 2) made by the automatic grouping, by its group key
-- (manufacturer ID '|' code prefix).
CREATE TABLE dbo.AutoGroupingBase (
    intIDProductBase INT NOT NULL PRIMARY KEY,
    strGroupKey NVARCHAR(200) NOT NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO
