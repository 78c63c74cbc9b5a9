-- Schema of the shop database: the tables and stored procedures that the shop library's SQL
-- names (src/*.cs, src/AppChecks, src/TempProductReservations, the file removers).
-- Loaded by the SQL Server stand-in (stubs/SqlServer) in file-name order; batches end at GO lines.
-- Tables and columns that other areas need are added in db/10_<area>.sql files.

-- ==== Common object registry ====

CREATE TABLE dbo.ISObject (
    intIDISObject INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObjectType INT NOT NULL,
    bitIsDraft BIT NOT NULL DEFAULT 0,
    bitIsDeleted BIT NOT NULL DEFAULT 0,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    datChangedOn DATETIME NULL,
    intChangedByNest INT NULL,
    strUniqueID NVARCHAR(100) NULL
)
GO

CREATE TABLE dbo.Nest (
    intIDNest INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strTextID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NULL
)
GO

CREATE TABLE dbo.App_Version (
    strKey NVARCHAR(50) NOT NULL PRIMARY KEY,
    intMajorVersion INT NOT NULL,
    intMinorVersion INT NOT NULL,
    intSubVersion INT NOT NULL,
    strValue NVARCHAR(50) NULL
)
GO

CREATE TABLE dbo.SMA_InShopModule (
    intIDModule INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    -- the module id under the second name that ShopManager.QueryStringsAndTaxID.cs reads; always
    -- equal to intIDModule
    intModuleID INT NULL,
    strModuleName NVARCHAR(200) NOT NULL,
    bitEnabled BIT NOT NULL DEFAULT 1
)
GO

-- ==== Catalogue ====

CREATE TABLE dbo.Currency (
    intIDCurrency INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    strCode NVARCHAR(10) NOT NULL,
    strName NVARCHAR(100) NULL,
    numExchangeRate FLOAT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.Level (
    intIDLevel INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    intIDParentLevel INT NULL,
    strName NVARCHAR(200) NOT NULL,
    intOrder INT NOT NULL DEFAULT 0,
    intLevelType INT NOT NULL DEFAULT 0,
    strThumbnail NVARCHAR(400) NULL,
    strPicture NVARCHAR(400) NULL
)
GO

CREATE TABLE dbo.Manufacturer (
    intIDManufacturer INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    strName NVARCHAR(200) NOT NULL
)
GO

CREATE TABLE dbo.ProductBase (
    intIDProductBase INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    -- 1 = plain product, 2 = variant set, 3 = component
    Type INT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.Product (
    intIDProduct INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    intIDProductBase INT NOT NULL,
    intIDManufacturer INT NULL,
    strCode NVARCHAR(50) NULL,
    strName NVARCHAR(200) NOT NULL,
    numAmountInStore FLOAT NOT NULL DEFAULT 0,
    bitForbidden BIT NOT NULL DEFAULT 0,
    bitAction BIT NOT NULL DEFAULT 0,
    bitTip BIT NOT NULL DEFAULT 0,
    bitSale BIT NOT NULL DEFAULT 0,
    bitNewBie BIT NOT NULL DEFAULT 0,
    numReservedAmount FLOAT NOT NULL DEFAULT 0,
    bitSubtractReserved BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE dbo.Inlevels (
    intIDProduct INT NOT NULL,
    intIDLevel INT NOT NULL,
    PRIMARY KEY (intIDProduct, intIDLevel)
)
GO

CREATE TABLE dbo.Property (
    intIDProperty INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    strName NVARCHAR(200) NOT NULL
)
GO

CREATE TABLE dbo.ProductPropertyValue (
    intIDProduct INT NOT NULL,
    intIDProperty INT NOT NULL,
    strTextValue NVARCHAR(400) NULL
)
GO

CREATE TABLE dbo.Price (
    intIDPrice INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDProduct INT NOT NULL,
    intIDCurrency INT NOT NULL,
    numPrice FLOAT NOT NULL
)
GO

CREATE TABLE dbo.PriceContextCountryCurrency (
    intIDPriceContextCC INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strCountryCode NVARCHAR(10) NOT NULL,
    intIDCurrency INT NOT NULL
)
GO

CREATE TABLE dbo.FinalProductPrices (
    intIDProduct INT NOT NULL,
    intIDPriceContextCC INT NOT NULL,
    intIDInitCurrency INT NOT NULL,
    numPrice FLOAT NOT NULL,
    numPriceVAT FLOAT NOT NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    PRIMARY KEY (intIDProduct, intIDPriceContextCC)
)
GO

CREATE TABLE dbo.Role (
    intIDRole INT NOT NULL PRIMARY KEY,
    intIDRightsHolder INT NOT NULL,
    strName NVARCHAR(100) NOT NULL
)
GO

CREATE TABLE dbo.Discount (
    intIDDiscount INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    intIDLevel INT NULL,
    strName NVARCHAR(200) NULL,
    numPercent FLOAT NOT NULL DEFAULT 0,
    datValidSince DATETIME NULL,
    datValidThru DATETIME NULL
)
GO

CREATE TABLE dbo.ProductInDiscount (
    intIDProduct INT NOT NULL,
    intIDDiscount INT NOT NULL
)
GO

CREATE TABLE dbo.DiscountForRightsHolder (
    intIDDiscount INT NOT NULL,
    intIDRightsHolder INT NOT NULL
)
GO

CREATE TABLE dbo.ProductSaveRule (
    intIDProductSaveRule INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    strName NVARCHAR(200) NULL,
    bitActive BIT NOT NULL DEFAULT 1,
    datChangedOn DATETIME NULL,
    intIDISObjectType INT NOT NULL DEFAULT 4,
    intOrder INT NOT NULL DEFAULT 0,
    strConditionField NVARCHAR(100) NULL,
    strConditionOperator NVARCHAR(10) NULL,
    strConditionValue NVARCHAR(400) NULL,
    strTargetField NVARCHAR(100) NOT NULL DEFAULT '',
    strTargetValue NVARCHAR(400) NULL,
    strElseValue NVARCHAR(400) NULL,
    strCases NVARCHAR(2000) NULL,
    bitIsUsed BIT NOT NULL DEFAULT 0,
    bitRemoving BIT NOT NULL DEFAULT 0
)
GO

-- Precomputed tables filled by the sp_Update* procedures (the _P copies are made for preview mode)
CREATE TABLE dbo.ProductCountInLevel (
    intIDLevel INT NOT NULL PRIMARY KEY,
    intProductCount INT NOT NULL
)
GO

CREATE TABLE dbo.ProductCountInLevelEx (
    intIDLevel INT NOT NULL PRIMARY KEY,
    intProductCount INT NOT NULL,
    intProductCountInStore INT NOT NULL
)
GO

CREATE TABLE dbo.ManufacturerUsedInLevel (
    intIDLevel INT NOT NULL,
    intIDManufacturer INT NOT NULL,
    intProductCount INT NOT NULL
)
GO

CREATE TABLE dbo.PropertyUsedInLevel (
    intIDLevel INT NOT NULL,
    intIDProperty INT NOT NULL,
    intProductCount INT NOT NULL
)
GO

CREATE TABLE dbo.PropertyTextValueUsedInLevel (
    intIDLevel INT NOT NULL,
    intIDProperty INT NOT NULL,
    strTextValue NVARCHAR(400) NOT NULL,
    intProductCount INT NOT NULL
)
GO

CREATE TABLE dbo.ActionProduct (intIDProduct INT NOT NULL PRIMARY KEY)
GO
CREATE TABLE dbo.TipProduct (intIDProduct INT NOT NULL PRIMARY KEY)
GO
CREATE TABLE dbo.SaleProduct (intIDProduct INT NOT NULL PRIMARY KEY)
GO
CREATE TABLE dbo.NewBieProduct (intIDProduct INT NOT NULL PRIMARY KEY)
GO
CREATE TABLE dbo.AddedOnProduct (
    intIDProduct INT NOT NULL PRIMARY KEY,
    datAddedOn DATETIME NOT NULL
)
GO

-- ==== Carts and orders ====

CREATE TABLE dbo.CART_Cart (
    intIDCart INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDAccount INT NULL,
    strSessionID NVARCHAR(100) NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    datChangedOn DATETIME NULL
)
GO

CREATE TABLE dbo.CART_CartItem (
    intIDCartItem INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDCart INT NOT NULL,
    intIDProduct INT NOT NULL,
    numAmount FLOAT NOT NULL DEFAULT 1,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

CREATE TABLE dbo.[Order] (
    intIDOrder INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDCart INT NULL,
    intIDAccount INT NULL,
    strOrderNumber NVARCHAR(50) NULL,
    intIDCurrency INT NULL,
    numTotalPrice FLOAT NOT NULL DEFAULT 0,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

CREATE TABLE dbo.TempProductReservation (
    intIDReservation BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDProduct INT NOT NULL,
    intIDCartItem INT NOT NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    datValidTo DATETIME NULL,
    numAmount FLOAT NOT NULL,
    bitRemoveFromCartOnExpire BIT NOT NULL DEFAULT 0
)
GO

-- ==== Visit log and statistics ====

CREATE TABLE dbo.VLOG_VisitsLive (
    intIDVisit INT NOT NULL PRIMARY KEY,
    strSessionID NVARCHAR(100) NULL,
    strIPAddress NVARCHAR(50) NULL,
    datStartDate DATETIME NOT NULL,
    datEndDate DATETIME NULL
)
GO

CREATE TABLE dbo.VLOG_Visits (
    intIDVisit INT NOT NULL PRIMARY KEY,
    strSessionID NVARCHAR(100) NULL,
    strIPAddress NVARCHAR(50) NULL,
    datStartDate DATETIME NOT NULL,
    datLastDate DATETIME NULL
)
GO

CREATE TABLE dbo.VLOG_VisitActionsLive (
    intIDVisitAction INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDVisit INT NOT NULL,
    datActionDate DATETIME NOT NULL DEFAULT (GetDate()),
    Action INT NOT NULL,
    bitActionResult BIT NOT NULL DEFAULT 1,
    intIDProduct INT NULL
)
GO

CREATE TABLE dbo.VLOG_VisitActions (
    intIDVisitAction INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDVisit INT NOT NULL,
    datActionDate DATETIME NOT NULL,
    Action INT NOT NULL,
    bitActionResult BIT NOT NULL DEFAULT 1,
    intIDProduct INT NULL
)
GO

CREATE TABLE dbo.STAT_CountedDays (
    ForDay DATETIME NOT NULL PRIMARY KEY,
    StartTime DATETIME NOT NULL,
    LastStartTime DATETIME NOT NULL,
    Finished BIT NOT NULL DEFAULT 0,
    AttemptCount SMALLINT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.STAT_Errors (
    intIDRow INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ForDay DATETIME NOT NULL,
    Msg NVARCHAR(MAX) NULL
)
GO

-- ==== Logs, exchanges, checks ====

CREATE TABLE dbo.Log_Errors (
    intIDRow INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    datDateTime DATETIME NOT NULL DEFAULT (GetDate()),
    intSeverity INT NOT NULL,
    intIDModule INT NOT NULL DEFAULT 0,
    intIDAccount INT NULL,
    strAction NVARCHAR(200) NOT NULL DEFAULT '',
    strError NVARCHAR(MAX) NOT NULL DEFAULT ''
)
GO

CREATE TABLE dbo.EXCH_Exchange (
    intIDRow INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strExchangeID NVARCHAR(100) NOT NULL,
    strExchangeType NVARCHAR(100) NOT NULL,
    intExchangeDirect INT NOT NULL,
    intExchangeMode INT NOT NULL DEFAULT 0,
    intExchangeStatus INT NULL,
    datDateTime DATETIME NOT NULL DEFAULT (GetDate())
)
GO

CREATE TABLE dbo.SystemCheck (
    intIDSystemCheck INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strCheckIdent NVARCHAR(100) NOT NULL,
    strDescription NVARCHAR(400) NULL,
    bitEnabled BIT NOT NULL DEFAULT 1,
    datInserted DATETIME NOT NULL DEFAULT (GetDate()),
    datChangedOn DATETIME NULL,
    intFreqType INT NULL,
    intMinHours INT NULL,
    strAction NVARCHAR(200) NULL,
    strClassName NVARCHAR(400) NULL,
    strParams NVARCHAR(MAX) NULL
)
GO

CREATE TABLE dbo.SystemCheckLog (
    intIDSystemCheckLog INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDSystemCheck INT NOT NULL,
    strCheckIdent NVARCHAR(100) NOT NULL,
    bitIsPlanned BIT NOT NULL,
    intIDScheduledTaskRun INT NULL,
    datStartDate DATETIME NOT NULL,
    datEndDate DATETIME NULL,
    intResult INT NOT NULL,
    strError NVARCHAR(MAX) NULL,
    strMessage NVARCHAR(MAX) NULL
)
GO

CREATE TABLE dbo.SCHED_TaskBase (
    intIDTaskBase INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strTaskIdent NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NULL
)
GO

CREATE TABLE dbo.SCHED_ScheduledTask (
    intIDScheduledTask INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDTaskBase INT NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    bitIsEnabled BIT NOT NULL DEFAULT 1
)
GO

CREATE TABLE dbo.SCHED_ScheduledTaskRun (
    intIDScheduledTaskRun INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDScheduledTask INT NOT NULL,
    datRun DATETIME NOT NULL,
    datEnd DATETIME NULL,
    -- 0 = running, 1 = done, 2..4 = failed, 5 = cancelled
    intTaskResult INT NOT NULL,
    strLastErrorDesc NVARCHAR(MAX) NULL
)
GO

CREATE TABLE dbo.UserRequest (
    intIDUserRequest INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    intIDAccount INT NULL,
    strSubject NVARCHAR(400) NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    datFinalTerm DATETIME NULL,
    bitIsClosed BIT NOT NULL DEFAULT 0,
    datClosedOn DATETIME NULL,
    datLastSentToAdminOn DATETIME NULL,
    datLastSentToUserOn DATETIME NULL
)
GO

CREATE TABLE dbo.UserRequestReaction (
    intIDUserRequestReaction INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDUserRequest INT NOT NULL,
    strText NVARCHAR(MAX) NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate()),
    datLastSentToUserOn DATETIME NULL
)
GO

CREATE TABLE dbo.AsyncActions (
    intID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intActionType SMALLINT NOT NULL,
    intInitDelay INT NOT NULL DEFAULT 0,
    strParameters NVARCHAR(MAX) NULL,
    strCaller NVARCHAR(400) NULL,
    datStartTime DATETIME NOT NULL DEFAULT (GetDate())
)
GO

CREATE TABLE dbo.FileRemove_UrlReference (
    intIDRow INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDUrlReference INT NOT NULL,
    intIDISObject INT NULL,
    strRefGuid NVARCHAR(100) NULL,
    strFilePath NVARCHAR(1000) NOT NULL,
    strReason NVARCHAR(400) NULL,
    datInserted DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- ==== Procedures ====

CREATE PROCEDURE dbo.sp_write_log_error
    @intSeverity INT,
    @intIDModule INT,
    @intIDAccount INT = NULL,
    @strAction NVARCHAR(200) = NULL,
    @strError NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.Log_Errors (datDateTime, intSeverity, intIDModule, intIDAccount, strAction, strError)
    VALUES (GetDate(), @intSeverity, IsNull(@intIDModule, 0), @intIDAccount, IsNull(@strAction, ''), IsNull(@strError, ''))
END
GO

CREATE PROCEDURE dbo.sp_write_SystemCheckLog
    @intIDSystemCheck INT,
    @strCheckIdent NVARCHAR(100),
    @bitIsPlanned BIT,
    @intIDScheduledTaskRun INT = NULL,
    @datStartDate DATETIME,
    @datEndDate DATETIME = NULL,
    @intResult INT,
    @strError NVARCHAR(MAX) = NULL,
    @strMessage NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.SystemCheckLog (intIDSystemCheck, strCheckIdent, bitIsPlanned, intIDScheduledTaskRun, datStartDate, datEndDate, intResult, strError, strMessage)
    VALUES (@intIDSystemCheck, @strCheckIdent, @bitIsPlanned, @intIDScheduledTaskRun, @datStartDate, @datEndDate, @intResult, @strError, @strMessage)
END
GO

-- Stores a queued async action; returns the new row id as the scalar result.
CREATE PROCEDURE dbo.sp_write_AsyncAction
    @intActionType SMALLINT,
    @intInitDelay INT = 0,
    @strParameters NVARCHAR(MAX) = NULL,
    @strCaller NVARCHAR(400) = NULL
AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.AsyncActions (intActionType, intInitDelay, strParameters, strCaller, datStartTime)
    VALUES (@intActionType, IsNull(@intInitDelay, 0), @strParameters, @strCaller, GetDate())
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS intID
END
GO

CREATE PROCEDURE dbo.sp_delete_AsyncAction
    @intID INT
AS
BEGIN
    DELETE FROM dbo.AsyncActions WHERE intID = @intID
END
GO

-- Creates the reservation of a cart item, or updates it when the cart item already has one.
CREATE PROCEDURE dbo.sp_create_TempProductReservation
    @intIDProduct INT,
    @intIDCartItem INT,
    @datValidTo DATETIME = NULL,
    @numAmount FLOAT,
    @bitRemoveFromCartOnExpire BIT = 0
AS
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.TempProductReservation WHERE intIDProduct = @intIDProduct AND intIDCartItem = @intIDCartItem)
        UPDATE dbo.TempProductReservation
            SET datValidTo = @datValidTo, numAmount = @numAmount, bitRemoveFromCartOnExpire = @bitRemoveFromCartOnExpire
            WHERE intIDProduct = @intIDProduct AND intIDCartItem = @intIDCartItem
    ELSE
        INSERT INTO dbo.TempProductReservation (intIDProduct, intIDCartItem, datCreatedOn, datValidTo, numAmount, bitRemoveFromCartOnExpire)
        VALUES (@intIDProduct, @intIDCartItem, GetDate(), @datValidTo, @numAmount, @bitRemoveFromCartOnExpire)
END
GO

CREATE PROCEDURE dbo.sp_remove_TempProductReservation
    @intIDProduct INT,
    @intIDCartItem INT
AS
BEGIN
    DELETE FROM dbo.TempProductReservation WHERE intIDProduct = @intIDProduct AND intIDCartItem = @intIDCartItem
END
GO

-- Removes the expired reservations: rows older than the first still valid one loaded at start,
-- and every row whose validity has run out. The cart items of expired reservations marked
-- bitRemoveFromCartOnExpire are removed from their carts too.
CREATE PROCEDURE dbo.sp_remove_Old_TempProductReservations
    @intFirstIDReservation BIGINT
AS
BEGIN
    DELETE FROM dbo.CART_CartItem
        WHERE intIDCartItem IN (SELECT intIDCartItem FROM dbo.TempProductReservation
            WHERE bitRemoveFromCartOnExpire = 1
                AND GetDate() >= IsNull(datValidTo, DateAdd(day, 7, datCreatedOn)))
    DELETE FROM dbo.TempProductReservation
        WHERE intIDReservation < @intFirstIDReservation
            OR GetDate() >= IsNull(datValidTo, DateAdd(day, 7, datCreatedOn))
END
GO

-- Deletes a cart item with its reservations. Without @bitForceDelete an item that is still
-- reserved stays.
CREATE PROCEDURE dbo.sp_delete_CART_CartItem
    @intIDCartItem INT,
    @bitForceDelete BIT = 0
AS
BEGIN
    IF @bitForceDelete = 0 AND EXISTS (SELECT 1 FROM dbo.TempProductReservation WHERE intIDCartItem = @intIDCartItem AND GetDate() < IsNull(datValidTo, DateAdd(day, 7, datCreatedOn)))
        RETURN 1
    DELETE FROM dbo.TempProductReservation WHERE intIDCartItem = @intIDCartItem
    DELETE FROM dbo.CART_CartItem WHERE intIDCartItem = @intIDCartItem
    RETURN 0
END
GO

CREATE PROCEDURE dbo.sp_insert_FileRemove_UrlReference
    @intIDUrlReference INT,
    @intIDISObject INT = NULL,
    @strRefGuid NVARCHAR(100) = NULL,
    @strFilePath NVARCHAR(1000),
    @strReason NVARCHAR(400) = NULL
AS
BEGIN
    INSERT INTO dbo.FileRemove_UrlReference (intIDUrlReference, intIDISObject, strRefGuid, strFilePath, strReason, datInserted)
    VALUES (@intIDUrlReference, @intIDISObject, @strRefGuid, @strFilePath, @strReason, GetDate())
END
GO

-- Checks that the identity columns of the busiest tables stay far enough from the INT limit;
-- each table over 90 % of the limit is written to the error log. The time of the check is kept
-- in the stored values (dbo.SVRGarbage, key CheckMaxTableIDs.Last) that the caller reads.
CREATE PROCEDURE dbo.sp_adm_CheckMaxIDs
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @limit BIGINT
    SET @limit = 1932735282
    IF (SELECT IsNull(MAX(intIDRow), 0) FROM dbo.Log_Errors) > @limit
        EXEC dbo.sp_write_log_error 8, 0, NULL, 'CheckMaxIDs', 'Log_Errors.intIDRow is close to the INT limit'
    IF (SELECT IsNull(MAX(intIDVisitAction), 0) FROM dbo.VLOG_VisitActions) > @limit
        EXEC dbo.sp_write_log_error 8, 0, NULL, 'CheckMaxIDs', 'VLOG_VisitActions.intIDVisitAction is close to the INT limit'
    IF (SELECT IsNull(MAX(intIDCartItem), 0) FROM dbo.CART_CartItem) > @limit
        EXEC dbo.sp_write_log_error 8, 0, NULL, 'CheckMaxIDs', 'CART_CartItem.intIDCartItem is close to the INT limit'
    IF (SELECT IsNull(MAX(intIDISObject), 0) FROM dbo.ISObject) > @limit
        EXEC dbo.sp_write_log_error 8, 0, NULL, 'CheckMaxIDs', 'ISObject.intIDISObject is close to the INT limit'
    UPDATE dbo.SVRGarbage SET strValue = CONVERT(NVARCHAR(30), GetDate(), 121), datChangedOn = GetDate() WHERE strKey = 'CheckMaxTableIDs.Last'
    IF @@ROWCOUNT = 0
        INSERT INTO dbo.SVRGarbage (strKey, strValue, datChangedOn) VALUES ('CheckMaxTableIDs.Last', CONVERT(NVARCHAR(30), GetDate(), 121), GetDate())
END
GO

-- ---- Prefilled sign tables ----

CREATE PROCEDURE dbo.sp_UpdateActionProduct
AS
BEGIN
    DELETE FROM dbo.ActionProduct
    INSERT INTO dbo.ActionProduct (intIDProduct)
        SELECT Product.intIDProduct FROM dbo.Product
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        WHERE Product.bitAction = 1 AND Product.bitForbidden = 0
END
GO

CREATE PROCEDURE dbo.sp_UpdateTipProduct
AS
BEGIN
    DELETE FROM dbo.TipProduct
    INSERT INTO dbo.TipProduct (intIDProduct)
        SELECT Product.intIDProduct FROM dbo.Product
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        WHERE Product.bitTip = 1 AND Product.bitForbidden = 0
END
GO

CREATE PROCEDURE dbo.sp_UpdateSaleProduct
AS
BEGIN
    DELETE FROM dbo.SaleProduct
    INSERT INTO dbo.SaleProduct (intIDProduct)
        SELECT Product.intIDProduct FROM dbo.Product
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        WHERE Product.bitSale = 1 AND Product.bitForbidden = 0
END
GO

CREATE PROCEDURE dbo.sp_UpdateNewBieProduct
AS
BEGIN
    DELETE FROM dbo.NewBieProduct
    INSERT INTO dbo.NewBieProduct (intIDProduct)
        SELECT Product.intIDProduct FROM dbo.Product
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        WHERE Product.bitForbidden = 0
            AND (Product.bitNewBie = 1 OR ISObject.datCreatedOn > DateAdd(day, -30, GetDate()))
END
GO

CREATE PROCEDURE dbo.sp_UpdateAddedOnProduct
AS
BEGIN
    DELETE FROM dbo.AddedOnProduct
    INSERT INTO dbo.AddedOnProduct (intIDProduct, datAddedOn)
        SELECT Product.intIDProduct, ISObject.datCreatedOn FROM dbo.Product
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        WHERE Product.bitForbidden = 0
END
GO

-- ---- Level counts ----

CREATE PROCEDURE dbo.sp_UpdateProductCountInLevel
AS
BEGIN
    DELETE FROM dbo.ProductCountInLevel
    INSERT INTO dbo.ProductCountInLevel (intIDLevel, intProductCount)
        SELECT Inlevels.intIDLevel, COUNT(DISTINCT Product.intIDProduct) FROM dbo.Inlevels
            INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        GROUP BY Inlevels.intIDLevel
END
GO

CREATE PROCEDURE dbo.sp_UpdateProductCountInLevelEx
AS
BEGIN
    DELETE FROM dbo.ProductCountInLevelEx
    INSERT INTO dbo.ProductCountInLevelEx (intIDLevel, intProductCount, intProductCountInStore)
        SELECT Inlevels.intIDLevel, COUNT(DISTINCT Product.intIDProduct),
               COUNT(DISTINCT CASE WHEN Product.numAmountInStore > 0 THEN Product.intIDProduct END)
        FROM dbo.Inlevels
            INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0
        GROUP BY Inlevels.intIDLevel
END
GO

-- The preview-mode copies count draft products too (they are shown in preview).
CREATE PROCEDURE dbo.sp_UpdateProductCountInLevel_Preview
AS
BEGIN
    IF OBJECT_ID('dbo.ProductCountInLevel_P') IS NULL
        CREATE TABLE dbo.ProductCountInLevel_P (intIDLevel INT NOT NULL PRIMARY KEY, intProductCount INT NOT NULL)
    DELETE FROM dbo.ProductCountInLevel_P
    INSERT INTO dbo.ProductCountInLevel_P (intIDLevel, intProductCount)
        SELECT Inlevels.intIDLevel, COUNT(DISTINCT Product.intIDProduct) FROM dbo.Inlevels
            INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0
        GROUP BY Inlevels.intIDLevel
END
GO

CREATE PROCEDURE dbo.sp_UpdateManufacturerUsedInLevel_Preview
AS
BEGIN
    IF OBJECT_ID('dbo.ManufacturerUsedInLevel_P') IS NULL
        CREATE TABLE dbo.ManufacturerUsedInLevel_P (intIDLevel INT NOT NULL, intIDManufacturer INT NOT NULL, intProductCount INT NOT NULL)
    DELETE FROM dbo.ManufacturerUsedInLevel_P
    INSERT INTO dbo.ManufacturerUsedInLevel_P (intIDLevel, intIDManufacturer, intProductCount)
        SELECT Inlevels.intIDLevel, Product.intIDManufacturer, COUNT(DISTINCT Product.intIDProduct) FROM dbo.Inlevels
            INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0
        WHERE Product.intIDManufacturer IS NOT NULL
        GROUP BY Inlevels.intIDLevel, Product.intIDManufacturer
END
GO

CREATE PROCEDURE dbo.sp_UpdatePropertyUsedInLevel_Preview
AS
BEGIN
    IF OBJECT_ID('dbo.PropertyUsedInLevel_P') IS NULL
        CREATE TABLE dbo.PropertyUsedInLevel_P (intIDLevel INT NOT NULL, intIDProperty INT NOT NULL, intProductCount INT NOT NULL)
    DELETE FROM dbo.PropertyUsedInLevel_P
    INSERT INTO dbo.PropertyUsedInLevel_P (intIDLevel, intIDProperty, intProductCount)
        SELECT Inlevels.intIDLevel, ProductPropertyValue.intIDProperty, COUNT(DISTINCT Product.intIDProduct) FROM dbo.Inlevels
            INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0
            INNER JOIN dbo.ProductPropertyValue ON ProductPropertyValue.intIDProduct = Product.intIDProduct
        GROUP BY Inlevels.intIDLevel, ProductPropertyValue.intIDProperty
END
GO

CREATE PROCEDURE dbo.sp_UpdatePropertyTextValueUsedInLevel_Preview
AS
BEGIN
    IF OBJECT_ID('dbo.PropertyTextValueUsedInLevel_P') IS NULL
        CREATE TABLE dbo.PropertyTextValueUsedInLevel_P (intIDLevel INT NOT NULL, intIDProperty INT NOT NULL, strTextValue NVARCHAR(400) NOT NULL, intProductCount INT NOT NULL)
    DELETE FROM dbo.PropertyTextValueUsedInLevel_P
    INSERT INTO dbo.PropertyTextValueUsedInLevel_P (intIDLevel, intIDProperty, strTextValue, intProductCount)
        SELECT Inlevels.intIDLevel, ProductPropertyValue.intIDProperty, ProductPropertyValue.strTextValue, COUNT(DISTINCT Product.intIDProduct) FROM dbo.Inlevels
            INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0
            INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0
            INNER JOIN dbo.ProductPropertyValue ON ProductPropertyValue.intIDProduct = Product.intIDProduct
        WHERE ProductPropertyValue.strTextValue IS NOT NULL
        GROUP BY Inlevels.intIDLevel, ProductPropertyValue.intIDProperty, ProductPropertyValue.strTextValue
END
GO
