-- Sample data of a small shop for the tables of 00_schema.sql. Dates are relative to the load
-- time (the stand-in loads this at every start), so the "last 24 hours / 7 days" checks see data.
-- Identity values follow the insertion order of a fresh database (1, 2, 3, …).

INSERT INTO dbo.App_Version (strKey, intMajorVersion, intMinorVersion, intSubVersion, strValue) VALUES ('DB', 6, 2, 14, '6.2.14')
GO

-- ---- modules (intModuleID mirrors intIDModule) ----
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('CustomerRequests')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('CatalogueFinalization')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('FriendlyUrlManager')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('TempProductReservations')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('cartmodule')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('ordermodule')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('XmlExport')
INSERT INTO dbo.SMA_InShopModule (strModuleName) VALUES ('Scheduler')
UPDATE dbo.SMA_InShopModule SET intModuleID = intIDModule
GO

INSERT INTO dbo.Nest (strTextID, strName) VALUES ('AUTOGROUPING', 'Autogrouping')
INSERT INTO dbo.Nest (strTextID, strName) VALUES ('ADMIN', 'Administration')
GO

-- ---- currencies (ISObject type 14) ----
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (14, DateAdd(day, -400, GetDate()), DateAdd(day, -10, GetDate()))
INSERT INTO dbo.Currency (intIDISObject, strCode, strName, numExchangeRate) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 'CZK', N'Koruna česká', 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (14, DateAdd(day, -400, GetDate()), DateAdd(day, -3, GetDate()))
INSERT INTO dbo.Currency (intIDISObject, strCode, strName, numExchangeRate) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 'EUR', N'Euro', 25.2)
GO

INSERT INTO dbo.PriceContextCountryCurrency (strCountryCode, intIDCurrency) VALUES ('CZ', 1)
INSERT INTO dbo.PriceContextCountryCurrency (strCountryCode, intIDCurrency) VALUES ('SK', 2)
GO

-- ---- category tree (ISObject type 3): 1 Shop > 2 Electronics > 3 Phones, 4 Notebooks; 5 Garden ----
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (3, DateAdd(day, -300, GetDate()), NULL)
INSERT INTO dbo.Level (intIDISObject, intIDParentLevel, strName, intOrder) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), NULL, N'Obchod', 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (3, DateAdd(day, -300, GetDate()), DateAdd(day, -20, GetDate()))
INSERT INTO dbo.Level (intIDISObject, intIDParentLevel, strName, intOrder) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 1, N'Elektronika', 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (3, DateAdd(day, -290, GetDate()), DateAdd(day, -5, GetDate()))
INSERT INTO dbo.Level (intIDISObject, intIDParentLevel, strName, intOrder) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 2, N'Telefony', 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (3, DateAdd(day, -290, GetDate()), NULL)
INSERT INTO dbo.Level (intIDISObject, intIDParentLevel, strName, intOrder) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 2, N'Notebooky', 2)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (3, DateAdd(day, -280, GetDate()), NULL)
INSERT INTO dbo.Level (intIDISObject, intIDParentLevel, strName, intOrder) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 1, N'Zahrada', 2)
GO

-- ---- manufacturers (type 5) and properties (type 6) ----
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (5, DateAdd(day, -300, GetDate()))
INSERT INTO dbo.Manufacturer (intIDISObject, strName) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Acme')
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (5, DateAdd(day, -200, GetDate()))
INSERT INTO dbo.Manufacturer (intIDISObject, strName) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Nordic Tools')
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (6, DateAdd(day, -300, GetDate()), DateAdd(day, -1, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'AUTOGROUPING'))
INSERT INTO dbo.Property (intIDISObject, strName) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Barva')
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (6, DateAdd(day, -300, GetDate()), DateAdd(day, -6, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'ADMIN'))
INSERT INTO dbo.Property (intIDISObject, strName) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Hmotnost')
GO

-- ---- products (type 4): ids 1..10, plus component 11 ----
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -120, GetDate()), DateAdd(day, -9, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'ADMIN'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, bitAction, bitTip) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 1, 'PH-100', N'Telefon Acme One', 12, 1, 0)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -110, GetDate()), DateAdd(day, -8, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'ADMIN'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, bitTip) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 1, 'PH-200', N'Telefon Acme Pro', 4, 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -100, GetDate()), NULL, NULL)
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, bitSale) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 2, 'PH-300', N'Telefon Nordic Basic', 0, 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -90, GetDate()), DateAdd(day, -7, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'ADMIN'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 1, 'NB-100', N'Notebook Acme 14', 3)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -80, GetDate()), DateAdd(day, -1, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'AUTOGROUPING'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, bitAction) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 2, 'NB-200', N'Notebook Nordic 15', 7, 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -70, GetDate()), DateAdd(day, -12, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'AUTOGROUPING'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 2, 'GA-100', N'Zahradní nůžky', 25)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -60, GetDate()), NULL, NULL)
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, bitSale) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 2, 'GA-200', N'Zahradní hadice 20 m', 40, 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -50, GetDate()), DateAdd(day, -15, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'ADMIN'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 2, 'GA-300', N'Konev 10 l', 18)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn, intChangedByNest) VALUES (4, DateAdd(day, -10, GetDate()), DateAdd(day, -2, GetDate()), (SELECT intIDNest FROM dbo.Nest WHERE strTextID = 'ADMIN'))
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore, bitNewBie) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 1, 'PH-400', N'Telefon Acme Mini', 9, 1)
INSERT INTO dbo.ISObject (intIDISObjectType, bitIsDraft, datCreatedOn, datChangedOn) VALUES (4, 1, DateAdd(day, -1, GetDate()), NULL)
INSERT INTO dbo.ProductBase (Type) VALUES (1)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, intIDManufacturer, strCode, strName, numAmountInStore) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 1, 'NB-300', N'Notebook Acme 16 (připravuje se)', 0)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (4, DateAdd(day, -100, GetDate()))
INSERT INTO dbo.ProductBase (Type) VALUES (3)
INSERT INTO dbo.Product (intIDISObject, intIDProductBase, strCode, strName, numAmountInStore) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), (SELECT MAX(intIDProductBase) FROM dbo.ProductBase), 'CMP-1', N'Nabíječka (komponenta)', 50)
GO

INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (1, 3)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (2, 3)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (3, 3)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (9, 3)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (4, 4)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (5, 4)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (10, 4)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (6, 5)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (7, 5)
INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) VALUES (8, 5)
GO

INSERT INTO dbo.ProductPropertyValue (intIDProduct, intIDProperty, strTextValue) VALUES (1, 1, N'černá')
INSERT INTO dbo.ProductPropertyValue (intIDProduct, intIDProperty, strTextValue) VALUES (2, 1, N'bílá')
INSERT INTO dbo.ProductPropertyValue (intIDProduct, intIDProperty, strTextValue) VALUES (3, 1, N'černá')
INSERT INTO dbo.ProductPropertyValue (intIDProduct, intIDProperty, strTextValue) VALUES (4, 2, N'1.6 kg')
INSERT INTO dbo.ProductPropertyValue (intIDProduct, intIDProperty, strTextValue) VALUES (5, 2, N'2.1 kg')
INSERT INTO dbo.ProductPropertyValue (intIDProduct, intIDProperty, strTextValue) VALUES (7, 1, N'zelená')
GO

-- ---- prices: CZK (currency 1) and EUR (currency 2) ----
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (1, 1, 8990)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (1, 2, 359)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (2, 1, 15990)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (2, 2, 639)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (3, 1, 2490)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (4, 1, 21990)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (5, 1, 18490)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (6, 1, 349)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (7, 1, 599)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (8, 1, 229)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (9, 1, 5990)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (10, 1, 29990)
INSERT INTO dbo.Price (intIDProduct, intIDCurrency, numPrice) VALUES (11, 1, 290)
GO

-- precalculated prices: product 9 has none yet; product 1's CZ price predates its last change
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (1, 1, 1, 7429.75, 8990, DateAdd(day, -11, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (1, 2, 2, 296.69, 359, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (2, 1, 1, 13214.88, 15990, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (3, 1, 1, 2057.85, 2490, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (3, 2, 1, 81.66, 98.81, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (4, 1, 1, 18173.55, 21990, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (5, 1, 1, 15280.99, 18490, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (6, 1, 1, 288.43, 349, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (7, 1, 1, 495.04, 599, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (8, 1, 1, 189.26, 229, DateAdd(hour, -20, GetDate()))
INSERT INTO dbo.FinalProductPrices (intIDProduct, intIDPriceContextCC, intIDInitCurrency, numPrice, numPriceVAT, datCreatedOn) VALUES (10, 1, 1, 24785.12, 29990, DateAdd(hour, -20, GetDate()))
GO

-- ---- roles and discounts (ISObject type 22) ----
INSERT INTO dbo.Role (intIDRole, intIDRightsHolder, strName) SELECT 1, 1, 'CUSTOMER' WHERE NOT EXISTS (SELECT 1 FROM dbo.Role WHERE intIDRole = 1)
INSERT INTO dbo.Role (intIDRole, intIDRightsHolder, strName) SELECT 2, 2, 'ADMIN' WHERE NOT EXISTS (SELECT 1 FROM dbo.Role WHERE intIDRole = 2)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (22, DateAdd(day, -30, GetDate()), DateAdd(day, -25, GetDate()))
INSERT INTO dbo.Discount (intIDISObject, intIDLevel, strName, numPercent, datValidSince, datValidThru) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), 5, N'Jarní sleva na zahradu', 10, DateAdd(day, -25, GetDate()), DateAdd(day, 20, GetDate()))
INSERT INTO dbo.DiscountForRightsHolder (intIDDiscount, intIDRightsHolder) VALUES (1, 1)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (22, DateAdd(day, -40, GetDate()), NULL)
INSERT INTO dbo.Discount (intIDISObject, intIDLevel, strName, numPercent, datValidSince, datValidThru) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), NULL, N'Akce na telefon', 5, DateAdd(day, -40, GetDate()), NULL)
INSERT INTO dbo.ProductInDiscount (intIDProduct, intIDDiscount) VALUES (2, 2)
INSERT INTO dbo.DiscountForRightsHolder (intIDDiscount, intIDRightsHolder) VALUES (2, 1)
GO

-- ---- product save rules ----
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn, datChangedOn) VALUES (30, DateAdd(day, -60, GetDate()), DateAdd(day, -4, GetDate()))
INSERT INTO dbo.ProductSaveRule (intIDISObject, strName, bitActive, datChangedOn) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Vyprodané skrýt', 1, DateAdd(day, -4, GetDate()))
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (30, DateAdd(day, -90, GetDate()))
INSERT INTO dbo.ProductSaveRule (intIDISObject, strName, bitActive, datChangedOn) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Novinky označit', 0, DateAdd(day, -30, GetDate()))
GO

-- ---- carts, orders, reservations ----
INSERT INTO dbo.CART_Cart (intIDAccount, strSessionID, datCreatedOn) VALUES (NULL, 'sess-0001', DateAdd(hour, -3, GetDate()))
INSERT INTO dbo.CART_Cart (intIDAccount, strSessionID, datCreatedOn) VALUES (NULL, 'sess-0002', DateAdd(day, -2, GetDate()))
INSERT INTO dbo.CART_Cart (intIDAccount, strSessionID, datCreatedOn) VALUES (NULL, 'sess-0003', DateAdd(day, -12, GetDate()))
INSERT INTO dbo.CART_Cart (intIDAccount, strSessionID, datCreatedOn) VALUES (NULL, 'sess-0004', DateAdd(hour, -1, GetDate()))
INSERT INTO dbo.CART_CartItem (intIDCart, intIDProduct, numAmount, datCreatedOn) VALUES (1, 1, 1, DateAdd(hour, -3, GetDate()))
INSERT INTO dbo.CART_CartItem (intIDCart, intIDProduct, numAmount, datCreatedOn) VALUES (1, 6, 2, DateAdd(hour, -3, GetDate()))
INSERT INTO dbo.CART_CartItem (intIDCart, intIDProduct, numAmount, datCreatedOn) VALUES (2, 4, 1, DateAdd(day, -2, GetDate()))
INSERT INTO dbo.CART_CartItem (intIDCart, intIDProduct, numAmount, datCreatedOn) VALUES (3, 7, 3, DateAdd(day, -12, GetDate()))
GO

-- a registered customer who left a cart three days ago (abandoned-cart reminder)
INSERT INTO dbo.Account (strUsername, strPasswordSalt, strPasswordHash, strEmail, intIDRole, intIDLanguage, intIDCurrency, intIDSubject, bitAnonymous, bitDealer, bitHasOnlyEndPrices, bitEnabled, datCreatedOn)
VALUES ('jana', '0c9e4d1a7b2f3e58', '', 'jana@sample-shop.test', 1, NULL, NULL, NULL, 0, 0, 0, 1, DateAdd(day, -40, GetDate()))
INSERT INTO dbo.CART_Cart (intIDAccount, strSessionID, datCreatedOn) VALUES ((SELECT intIDAccount FROM dbo.Account WHERE strUsername = 'jana'), 'sess-0005', DateAdd(day, -3, GetDate()))
INSERT INTO dbo.CART_CartItem (intIDCart, intIDProduct, numAmount, datCreatedOn) VALUES ((SELECT MAX(intIDCart) FROM dbo.CART_Cart), 2, 1, DateAdd(day, -3, GetDate()))
GO

INSERT INTO dbo.[Order] (intIDCart, strOrderNumber, intIDCurrency, numTotalPrice, datCreatedOn) VALUES (2, '2024000101', 1, 21990, DateAdd(hour, -5, GetDate()))
INSERT INTO dbo.[Order] (intIDCart, strOrderNumber, intIDCurrency, numTotalPrice, datCreatedOn) VALUES (NULL, '2024000100', 1, 947, DateAdd(day, -3, GetDate()))
INSERT INTO dbo.[Order] (intIDCart, strOrderNumber, intIDCurrency, numTotalPrice, datCreatedOn) VALUES (3, '2024000099', 2, 71.9, DateAdd(day, -11, GetDate()))
GO

INSERT INTO dbo.TempProductReservation (intIDProduct, intIDCartItem, datCreatedOn, datValidTo, numAmount, bitRemoveFromCartOnExpire) VALUES (1, 1, DateAdd(hour, -3, GetDate()), DateAdd(hour, 21, GetDate()), 1, 0)
GO

-- ---- visits (Action 5 = add to cart) ----
INSERT INTO dbo.VLOG_VisitsLive (intIDVisit, strSessionID, strIPAddress, datStartDate, datEndDate) VALUES (1001, 'sess-0001', '127.0.0.1', DateAdd(hour, -3, GetDate()), DateAdd(minute, -150, GetDate()))
INSERT INTO dbo.VLOG_VisitsLive (intIDVisit, strSessionID, strIPAddress, datStartDate, datEndDate) VALUES (1002, 'sess-0004', '127.0.0.1', DateAdd(hour, -1, GetDate()), NULL)
INSERT INTO dbo.VLOG_VisitActionsLive (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (1001, DateAdd(hour, -3, GetDate()), 5, 1, 1)
INSERT INTO dbo.VLOG_VisitActionsLive (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (1001, DateAdd(minute, -170, GetDate()), 5, 1, 6)
INSERT INTO dbo.VLOG_VisitActionsLive (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (1002, DateAdd(minute, -50, GetDate()), 5, 0, 3)
INSERT INTO dbo.VLOG_VisitActionsLive (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (1002, DateAdd(minute, -55, GetDate()), 1, 1, 3)
GO

INSERT INTO dbo.VLOG_Visits (intIDVisit, strSessionID, strIPAddress, datStartDate, datLastDate) VALUES (995, 'sess-0995', '127.0.0.1', DateAdd(day, -12, GetDate()), DateAdd(day, -12, GetDate()))
INSERT INTO dbo.VLOG_Visits (intIDVisit, strSessionID, strIPAddress, datStartDate, datLastDate) VALUES (996, 'sess-0003', '127.0.0.1', DateAdd(day, -12, GetDate()), DateAdd(day, -12, GetDate()))
INSERT INTO dbo.VLOG_Visits (intIDVisit, strSessionID, strIPAddress, datStartDate, datLastDate) VALUES (997, 'sess-0997', '127.0.0.1', DateAdd(day, -4, GetDate()), DateAdd(day, -4, GetDate()))
INSERT INTO dbo.VLOG_Visits (intIDVisit, strSessionID, strIPAddress, datStartDate, datLastDate) VALUES (998, 'sess-0002', '127.0.0.1', DateAdd(day, -2, GetDate()), DateAdd(day, -2, GetDate()))
INSERT INTO dbo.VLOG_Visits (intIDVisit, strSessionID, strIPAddress, datStartDate, datLastDate) VALUES (999, 'sess-0999', '127.0.0.1', DateAdd(hour, -20, GetDate()), DateAdd(hour, -19, GetDate()))
INSERT INTO dbo.VLOG_VisitActions (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (996, DateAdd(day, -12, GetDate()), 5, 1, 7)
INSERT INTO dbo.VLOG_VisitActions (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (997, DateAdd(day, -4, GetDate()), 5, 1, 2)
INSERT INTO dbo.VLOG_VisitActions (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (998, DateAdd(day, -2, GetDate()), 5, 1, 4)
INSERT INTO dbo.VLOG_VisitActions (intIDVisit, datActionDate, Action, bitActionResult, intIDProduct) VALUES (999, DateAdd(hour, -20, GetDate()), 1, 1, 5)
GO

INSERT INTO dbo.STAT_CountedDays (ForDay, StartTime, LastStartTime, Finished, AttemptCount) VALUES (CAST(DateAdd(day, -2, GetDate()) AS DATE), DateAdd(hour, -46, GetDate()), DateAdd(hour, -46, GetDate()), 1, 1)
INSERT INTO dbo.STAT_CountedDays (ForDay, StartTime, LastStartTime, Finished, AttemptCount) VALUES (CAST(DateAdd(day, -1, GetDate()) AS DATE), DateAdd(hour, -22, GetDate()), DateAdd(hour, -22, GetDate()), 1, 1)
INSERT INTO dbo.STAT_Errors (ForDay, Msg) VALUES (CAST(DateAdd(day, -3, GetDate()) AS DATE), N'Counting interrupted by a restart')
GO

-- ---- error log ----
EXEC dbo.sp_write_log_error 6, 2, NULL, 'GenerateInlevels', 'Timeout expired while generating inlevels  at CatalogueFinalization.GenerateInlevels()'
EXEC dbo.sp_write_log_error 4, 1, NULL, 'SendNotification', 'SMTP server did not answer'
EXEC dbo.sp_write_log_error 6, 6, NULL, 'SubmitOrder', 'Payment gateway refused the order +EDeliveryPointNotSelected'
EXEC dbo.sp_write_log_error 6, 6, NULL, 'SubmitOrder', 'Order total does not match the cart'
EXEC dbo.sp_write_log_error 2, 7, NULL, 'XmlExport', 'Feed heureka.xml: 1 product without a category'
UPDATE dbo.Log_Errors SET datDateTime = DateAdd(day, -2, GetDate()) WHERE intIDRow = 1
UPDATE dbo.Log_Errors SET datDateTime = DateAdd(hour, -30, GetDate()) WHERE intIDRow = 2
UPDATE dbo.Log_Errors SET datDateTime = DateAdd(hour, -4, GetDate()) WHERE intIDRow = 3
UPDATE dbo.Log_Errors SET datDateTime = DateAdd(hour, -2, GetDate()) WHERE intIDRow = 4
UPDATE dbo.Log_Errors SET datDateTime = DateAdd(minute, -30, GetDate()) WHERE intIDRow = 5
GO

-- ---- catalogue uploads (direction 1 = input; status -1 fail, 1 in process, 2 success) ----
INSERT INTO dbo.EXCH_Exchange (strExchangeID, strExchangeType, intExchangeDirect, intExchangeMode, intExchangeStatus, datDateTime) VALUES ('EX-0001', 'SETTINGS_CATALOGUE', 1, 1, 2, DateAdd(day, -5, GetDate()))
INSERT INTO dbo.EXCH_Exchange (strExchangeID, strExchangeType, intExchangeDirect, intExchangeMode, intExchangeStatus, datDateTime) VALUES ('EX-0002', 'SETTINGS_CATALOGUE', 1, 1, -1, DateAdd(day, -3, GetDate()))
INSERT INTO dbo.EXCH_Exchange (strExchangeID, strExchangeType, intExchangeDirect, intExchangeMode, intExchangeStatus, datDateTime) VALUES ('EX-0003', 'SETTINGS_CATALOGUE', 1, 1, 2, DateAdd(hour, -6, GetDate()))
INSERT INTO dbo.EXCH_Exchange (strExchangeID, strExchangeType, intExchangeDirect, intExchangeMode, intExchangeStatus, datDateTime) VALUES ('EX-0004', 'ORDERS', 2, 0, 2, DateAdd(hour, -2, GetDate()))
GO

-- ---- system checks ----
INSERT INTO dbo.SystemCheck (strCheckIdent, strDescription, bitEnabled, datInserted, intFreqType, intMinHours, strAction, strClassName, strParams) VALUES ('FileCleanup', N'Deletes the product files queued for removal', 1, DateAdd(day, -100, GetDate()), 1, 1, 'DeleteRemovedProductFiles', NULL, NULL)
INSERT INTO dbo.SystemCheck (strCheckIdent, strDescription, bitEnabled, datInserted, intFreqType, intMinHours, strAction, strClassName, strParams) VALUES ('RemindAbandonedCarts', N'Reminds customers of their abandoned carts every day', 1, DateAdd(day, -100, GetDate()), 2, 24, NULL, NULL, NULL)
INSERT INTO dbo.SystemCheck (strCheckIdent, strDescription, bitEnabled, datInserted, intFreqType, intMinHours, strAction, strClassName, strParams) VALUES ('OldCheck', N'Disabled check', 0, DateAdd(day, -300, GetDate()), 1, 1, NULL, NULL, NULL)
EXEC dbo.sp_write_SystemCheckLog 1, 'FileCleanup', 1, NULL, '2000-01-01', '2000-01-01', 0, NULL, 'No files to delete'
UPDATE dbo.SystemCheckLog SET datStartDate = DateAdd(hour, -5, GetDate()), datEndDate = DateAdd(second, -17990, GetDate())
GO

-- ---- scheduler (task result: 1 done, 2..4 failed, 5 cancelled) ----
INSERT INTO dbo.SCHED_TaskBase (strTaskIdent, strName) VALUES ('AutoclosePreparedRequests', N'Autoclose prepared requests')
INSERT INTO dbo.SCHED_TaskBase (strTaskIdent, strName) VALUES ('CheckPostponedRequests', N'Check postponed requests')
INSERT INTO dbo.SCHED_TaskBase (strTaskIdent, strName) VALUES ('SendUserRequestsWarnings', N'Send user requests warnings')
INSERT INTO dbo.SCHED_TaskBase (strTaskIdent, strName) VALUES ('XmlExport', N'XML feeds export')
INSERT INTO dbo.SCHED_ScheduledTask (intIDTaskBase, strName, bitIsEnabled) VALUES (1, N'Autoclose requests', 1)
INSERT INTO dbo.SCHED_ScheduledTask (intIDTaskBase, strName, bitIsEnabled) VALUES (2, N'Postponed requests', 1)
INSERT INTO dbo.SCHED_ScheduledTask (intIDTaskBase, strName, bitIsEnabled) VALUES (3, N'Request warnings', 1)
INSERT INTO dbo.SCHED_ScheduledTask (intIDTaskBase, strName, bitIsEnabled) VALUES (4, N'Nightly XML export', 1)
INSERT INTO dbo.SCHED_ScheduledTaskRun (intIDScheduledTask, datRun, datEnd, intTaskResult, strLastErrorDesc) VALUES (1, DateAdd(hour, -26, GetDate()), DateAdd(hour, -26, GetDate()), 1, NULL)
INSERT INTO dbo.SCHED_ScheduledTaskRun (intIDScheduledTask, datRun, datEnd, intTaskResult, strLastErrorDesc) VALUES (1, DateAdd(hour, -2, GetDate()), DateAdd(hour, -2, GetDate()), 1, NULL)
INSERT INTO dbo.SCHED_ScheduledTaskRun (intIDScheduledTask, datRun, datEnd, intTaskResult, strLastErrorDesc) VALUES (2, DateAdd(hour, -3, GetDate()), DateAdd(hour, -3, GetDate()), 1, NULL)
INSERT INTO dbo.SCHED_ScheduledTaskRun (intIDScheduledTask, datRun, datEnd, intTaskResult, strLastErrorDesc) VALUES (3, DateAdd(hour, -4, GetDate()), DateAdd(hour, -4, GetDate()), 1, NULL)
INSERT INTO dbo.SCHED_ScheduledTaskRun (intIDScheduledTask, datRun, datEnd, intTaskResult, strLastErrorDesc) VALUES (4, DateAdd(day, -2, GetDate()), DateAdd(day, -2, GetDate()), 2, N'Export failed: the feed directory is not writable  at XmlExport.Run()')
INSERT INTO dbo.SCHED_ScheduledTaskRun (intIDScheduledTask, datRun, datEnd, intTaskResult, strLastErrorDesc) VALUES (4, DateAdd(hour, -10, GetDate()), DateAdd(hour, -10, GetDate()), 1, NULL)
GO

-- ---- user requests (ISObject type 40) ----
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (40, DateAdd(day, -2, GetDate()))
INSERT INTO dbo.UserRequest (intIDISObject, strSubject, datCreatedOn, datFinalTerm, bitIsClosed, datClosedOn, datLastSentToAdminOn, datLastSentToUserOn) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Reklamace telefonu', DateAdd(day, -2, GetDate()), DateAdd(day, 12, GetDate()), 0, NULL, DateAdd(day, -2, GetDate()), DateAdd(day, -2, GetDate()))
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (40, DateAdd(hour, -5, GetDate()))
INSERT INTO dbo.UserRequest (intIDISObject, strSubject, datCreatedOn, datFinalTerm, bitIsClosed, datClosedOn, datLastSentToAdminOn, datLastSentToUserOn) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Dotaz na dostupnost', DateAdd(hour, -5, GetDate()), DateAdd(day, 2, GetDate()), 0, NULL, NULL, NULL)
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (40, DateAdd(day, -20, GetDate()))
INSERT INTO dbo.UserRequest (intIDISObject, strSubject, datCreatedOn, datFinalTerm, bitIsClosed, datClosedOn, datLastSentToAdminOn, datLastSentToUserOn) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Vrácení zboží', DateAdd(day, -20, GetDate()), DateAdd(day, -5, GetDate()), 0, NULL, DateAdd(day, -20, GetDate()), DateAdd(day, -19, GetDate()))
INSERT INTO dbo.ISObject (intIDISObjectType, datCreatedOn) VALUES (40, DateAdd(day, -6, GetDate()))
INSERT INTO dbo.UserRequest (intIDISObject, strSubject, datCreatedOn, datFinalTerm, bitIsClosed, datClosedOn, datLastSentToAdminOn, datLastSentToUserOn) VALUES ((SELECT MAX(intIDISObject) FROM dbo.ISObject), N'Faktura k objednávce', DateAdd(day, -6, GetDate()), DateAdd(day, 8, GetDate()), 1, DateAdd(day, -1, GetDate()), DateAdd(day, -6, GetDate()), DateAdd(hour, -23, GetDate()))
INSERT INTO dbo.UserRequestReaction (intIDUserRequest, strText, datCreatedOn, datLastSentToUserOn) VALUES (1, N'Telefon jsme převzali k posouzení.', DateAdd(day, -1, GetDate()), DateAdd(hour, -23, GetDate()))
INSERT INTO dbo.UserRequestReaction (intIDUserRequest, strText, datCreatedOn, datLastSentToUserOn) VALUES (4, N'Faktura je v příloze.', DateAdd(day, -1, GetDate()), NULL)
GO

-- ---- precomputed catalogue tables ----
EXEC dbo.sp_UpdateProductCountInLevel
EXEC dbo.sp_UpdateProductCountInLevelEx
EXEC dbo.sp_UpdateActionProduct
EXEC dbo.sp_UpdateTipProduct
EXEC dbo.sp_UpdateSaleProduct
EXEC dbo.sp_UpdateNewBieProduct
EXEC dbo.sp_UpdateAddedOnProduct
GO
