-- Tables of the layout module (src/LayoutModule): profiles, skins, schemata, template sets, the
-- layout (templates per position) of each page identifier, start conditions per domain, texts,
-- images and the configuration sections ("config tags"), with the rows of the sample shop.
-- A profile without rows in LAY_ProfileLanguage / LAY_ProfileCurrency enables every language /
-- currency of the shop; a NULL default language/level means the shop's default language / the
-- root of the catalogue.

-- ==== Template sets, schemata, skins ====

-- A template set: its templates live under ~/layout/templates/<strDirectory>[/<version>].
CREATE TABLE dbo.LAY_TemplateSet (
    intIDTemplateSet INT NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    strDirectory NVARCHAR(200) NOT NULL,
    strSelectedVariant NVARCHAR(100) NULL,
    -- NULL/empty = not chosen (the last version is used), '0' = no version
    strSelectedVersion NVARCHAR(50) NULL,
    bitDefault BIT NOT NULL DEFAULT 0
)
GO

-- Versions of a template set (sub-folders of its directory), the highest intOrder is the last.
CREATE TABLE dbo.LAY_TemplateSetVersion (
    intIDTemplateSet INT NOT NULL,
    strVersion NVARCHAR(50) NOT NULL,
    intOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (intIDTemplateSet, strVersion)
)
GO

-- A schema (colours, styles, images): files under ~/layout/schemata/<strDirectory>; a derived
-- schema names its original one, whose files are used where its own are missing.
CREATE TABLE dbo.LAY_Schema (
    intIDSchema INT NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    strDirectory NVARCHAR(200) NOT NULL,
    strCssFile NVARCHAR(200) NOT NULL DEFAULT 'style.css',
    intIDOriginalSchema INT NULL
)
GO

-- A skin = a template set with a schema.
CREATE TABLE dbo.LAY_Skin (
    intIDSkin INT NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    intIDTemplateSet INT NOT NULL,
    intIDSchema INT NOT NULL
)
GO

-- ==== Profiles ====

CREATE TABLE dbo.LAY_Profile (
    intIDProfile INT NOT NULL PRIMARY KEY,
    strUniqueID NVARCHAR(100) NOT NULL,
    strName NVARCHAR(200) NOT NULL,
    intIDDefaultLanguage INT NULL,
    intIDDefaultLevel INT NULL,
    bitDefault BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE dbo.LAY_ProfileLanguage (
    intIDProfile INT NOT NULL,
    intIDLanguage INT NOT NULL,
    intOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (intIDProfile, intIDLanguage)
)
GO

CREATE TABLE dbo.LAY_ProfileCurrency (
    intIDProfile INT NOT NULL,
    intIDCurrency INT NOT NULL,
    PRIMARY KEY (intIDProfile, intIDCurrency)
)
GO

-- Full-time filters of a profile: a stored condition group (dbo.DYN_SelectConditionNode) and
-- the ordering requests of the filter (dbo.DYN_OrderCondition.intIDFilter).
CREATE TABLE dbo.LAY_ProfileFilter (
    intIDProfile INT NOT NULL,
    intIDFilter INT NOT NULL,
    intIDSelectConditionNode INT NULL,
    intOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (intIDProfile, intIDFilter)
)
GO

-- The skins a profile may use; the default one (else the first by intOrder) is the profile's skin.
CREATE TABLE dbo.LAY_SkinUsageCondition (
    intIDSkinUsageCondition INT NOT NULL PRIMARY KEY,
    intIDProfile INT NOT NULL,
    intIDSkin INT NOT NULL,
    bitDefault BIT NOT NULL DEFAULT 0,
    intOrder INT NOT NULL DEFAULT 0
)
GO

-- ==== Domains ====

-- The profile a domain (host name, lower case) shows; unknown domains get the default profile.
CREATE TABLE dbo.LAY_Domain (
    strDomain NVARCHAR(200) NOT NULL PRIMARY KEY,
    intIDProfile INT NOT NULL
)
GO

-- Start conditions of a new visit on a domain (names as ShopManager.ProcessPreAction reads
-- them: skinid, skinuid, country, targetcountry, Level, LevelTextID, FilterByCategory, LangID,
-- LangTextID, Currency, CurrID, DefaultDelivery, DefaultPayment).
CREATE TABLE dbo.LAY_StartupCondition (
    strDomain NVARCHAR(200) NOT NULL,
    strName NVARCHAR(100) NOT NULL,
    strValue NVARCHAR(400) NULL,
    PRIMARY KEY (strDomain, strName)
)
GO

-- ==== Layouts and templates ====

-- The templates of a page identifier in a template set, one row per position (layout, mainbar,
-- json, part1, ...). strTemplate is a file name (resolved in the template set) or a "~/" path.
-- The page identifier 'default' serves page identifiers that have no rows of their own.
CREATE TABLE dbo.LAY_Layout (
    intIDTemplateSet INT NOT NULL,
    strPageIdentifier NVARCHAR(100) NOT NULL,
    strPosition NVARCHAR(50) NOT NULL,
    strTemplate NVARCHAR(400) NOT NULL,
    PRIMARY KEY (intIDTemplateSet, strPageIdentifier, strPosition)
)
GO

-- Stored (text) templates of a template set, e.g. e-mails: by page identifier and usage type.
CREATE TABLE dbo.LAY_Template (
    intIDTemplateSet INT NOT NULL,
    strPageIdentifier NVARCHAR(100) NOT NULL,
    strUsageType NVARCHAR(50) NOT NULL,
    strTemplate NVARCHAR(MAX) NOT NULL,
    PRIMARY KEY (intIDTemplateSet, strPageIdentifier, strUsageType)
)
GO

-- ==== Texts and images ====

-- Texts by ID and language; a row with a profile wins over the row for all profiles (NULL).
CREATE TABLE dbo.LAY_Text (
    strTextID NVARCHAR(100) NOT NULL,
    intIDLanguage INT NULL,
    intIDProfile INT NULL,
    strValue NVARCHAR(MAX) NULL
)
GO

-- Images of a schema by external ID; a row for the language wins over the row for all (NULL).
-- strPath is relative to the schema directory.
CREATE TABLE dbo.LAY_Image (
    strExternalID NVARCHAR(100) NOT NULL,
    intIDSchema INT NOT NULL,
    intIDLanguage INT NULL,
    strPath NVARCHAR(400) NOT NULL,
    intWidth INT NULL,
    intHeight INT NULL,
    strAlt NVARCHAR(400) NULL
)
GO

-- ==== Configuration sections ====

-- A configuration section (also the parameter defaults of a tag of the same name).
CREATE TABLE dbo.LAY_ConfigTag (
    intIDTag INT NOT NULL PRIMARY KEY,
    strName NVARCHAR(100) NOT NULL
)
GO

-- A typed value of a section: strType is bool, int, long, double, decimal, datetime or string.
CREATE TABLE dbo.LAY_ConfigTagProperty (
    intIDTag INT NOT NULL,
    strName NVARCHAR(100) NOT NULL,
    strType NVARCHAR(20) NOT NULL DEFAULT 'string',
    strValue NVARCHAR(MAX) NULL,
    intOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (intIDTag, strName)
)
GO

-- ==== Sample shop ====

INSERT INTO dbo.LAY_TemplateSet (intIDTemplateSet, strUniqueID, strName, strDirectory, strSelectedVariant, strSelectedVersion, bitDefault)
VALUES (1, 'DEFAULT_TEMPLATESET', 'Default', 'default', '', '0', 1)
GO
INSERT INTO dbo.LAY_Schema (intIDSchema, strUniqueID, strName, strDirectory, strCssFile, intIDOriginalSchema)
VALUES (1, 'DEFAULT_SCHEMA', 'Default', 'default', 'style.css', NULL)
GO
INSERT INTO dbo.LAY_Skin (intIDSkin, strUniqueID, strName, intIDTemplateSet, intIDSchema)
VALUES (1, 'DEFAULT_SKIN', 'Default', 1, 1)
GO
INSERT INTO dbo.LAY_Profile (intIDProfile, strUniqueID, strName, intIDDefaultLanguage, intIDDefaultLevel, bitDefault)
VALUES (1, 'DEFAULT_PROFILE', 'Sample shop', NULL, NULL, 1)
GO
INSERT INTO dbo.LAY_SkinUsageCondition (intIDSkinUsageCondition, intIDProfile, intIDSkin, bitDefault, intOrder)
VALUES (1, 1, 1, 1, 0)
GO
INSERT INTO dbo.LAY_Domain (strDomain, intIDProfile) VALUES ('127.0.0.1', 1)
GO
INSERT INTO dbo.LAY_Domain (strDomain, intIDProfile) VALUES ('localhost', 1)
GO
INSERT INTO dbo.LAY_StartupCondition (strDomain, strName, strValue) VALUES ('127.0.0.1', 'skinid', '1')
GO
INSERT INTO dbo.LAY_StartupCondition (strDomain, strName, strValue) VALUES ('localhost', 'skinid', '1')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'default', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'default', 'mainbar', 'productlist.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'welcome', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'welcome', 'mainbar', 'productlist.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'productlist', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'productlist', 'mainbar', 'productlist.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'productdetail', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'productdetail', 'mainbar', 'productdetail.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'cart', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'cart', 'mainbar', 'cart.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'staticpage', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'register', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'register', 'mainbar', 'register.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'adminlogin', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'adminlogin', 'mainbar', 'adminlogin.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'error', 'layout', 'layout.ascx')
GO
INSERT INTO dbo.LAY_Layout (intIDTemplateSet, strPageIdentifier, strPosition, strTemplate) VALUES (1, 'error', 'mainbar', 'error.ascx')
GO
-- texts of the templates and the actions' messages (message codes Msg...; {0} the action's msgConst): cs (1) and en (2)
INSERT INTO dbo.LAY_Text (strTextID, intIDLanguage, intIDProfile, strValue) VALUES
    (N'Cart', 1, NULL, N'Košík'),
    (N'Cart', 2, NULL, N'Cart'),
    (N'Remove', 1, NULL, N'Odebrat'),
    (N'Remove', 2, NULL, N'Remove'),
    (N'CartEmpty', 1, NULL, N'Košík je prázdný.'),
    (N'CartEmpty', 2, NULL, N'The cart is empty.'),
    (N'Total', 1, NULL, N'Celkem:'),
    (N'Total', 2, NULL, N'Total:'),
    (N'Code', 1, NULL, N'Kód:'),
    (N'Code', 2, NULL, N'Code:'),
    (N'InStore', 1, NULL, N'Skladem:'),
    (N'InStore', 2, NULL, N'In store:'),
    (N'Buy', 1, NULL, N'Koupit'),
    (N'Buy', 2, NULL, N'Buy'),
    (N'ProductNotFound', 1, NULL, N'Produkt nebyl nalezen.'),
    (N'ProductNotFound', 2, NULL, N'The product was not found.'),
    (N'OrderName', 1, NULL, N'Název'),
    (N'OrderName', 2, NULL, N'Name'),
    (N'OrderNameDesc', 1, NULL, N'Název (sestupně)'),
    (N'OrderNameDesc', 2, NULL, N'Name (desc)'),
    (N'OrderCode', 1, NULL, N'Kód'),
    (N'OrderCode', 2, NULL, N'Code'),
    (N'OrderInStore', 1, NULL, N'Skladem'),
    (N'OrderInStore', 2, NULL, N'In store'),
    (N'NoProducts', 1, NULL, N'Žádné produkty.'),
    (N'NoProducts', 2, NULL, N'No products.'),
    (N'AdminLogin', 1, NULL, N'Přihlášení správce'),
    (N'AdminLogin', 2, NULL, N'Administrator login'),
    (N'UserName', 1, NULL, N'Uživatelské jméno'),
    (N'UserName', 2, NULL, N'User name'),
    (N'Password', 1, NULL, N'Heslo'),
    (N'Password', 2, NULL, N'Password'),
    (N'LogIn', 1, NULL, N'Přihlásit'),
    (N'LogIn', 2, NULL, N'Log in'),
    (N'MsgCategoryNotFound', 1, NULL, N'Kategorie neexistuje.'),
    (N'MsgCategoryNotFound', 2, NULL, N'The category does not exist.'),
    (N'MsgUnknownOrdering', 1, NULL, N'Neznámé řazení.'),
    (N'MsgUnknownOrdering', 2, NULL, N'Unknown ordering.'),
    (N'MsgLanguageNotAvailable', 1, NULL, N'Jazyk není k dispozici.'),
    (N'MsgLanguageNotAvailable', 2, NULL, N'The language is not available.'),
    (N'MsgCurrencyNotAvailable', 1, NULL, N'Měna není k dispozici.'),
    (N'MsgCurrencyNotAvailable', 2, NULL, N'The currency is not available.'),
    (N'MsgProductNotFound', 1, NULL, N'Produkt neexistuje.'),
    (N'MsgProductNotFound', 2, NULL, N'The product does not exist.'),
    (N'MsgMissingUserName', 1, NULL, N'Chybí uživatelské jméno.'),
    (N'MsgMissingUserName', 2, NULL, N'Missing user name.'),
    (N'MsgLoginFailed', 1, NULL, N'Přihlášení se nezdařilo.'),
    (N'MsgLoginFailed', 2, NULL, N'Login failed.'),
    (N'MsgLoginBlocked', 1, NULL, N'Příliš mnoho nezdařených přihlášení, zkuste to později.'),
    (N'MsgLoginBlocked', 2, NULL, N'Too many failed logins, try again later.'),
    (N'MsgAmountNotPositive', 1, NULL, N'Množství musí být kladné.'),
    (N'MsgAmountNotPositive', 2, NULL, N'The amount must be positive.'),
    (N'MsgProductNotForSale', 1, NULL, N'Produkt nelze koupit.'),
    (N'MsgProductNotForSale', 2, NULL, N'The product cannot be bought.'),
    (N'MsgNotEnoughFreeAmount', 1, NULL, N'Na skladě není dost volného zboží.'),
    (N'MsgNotEnoughFreeAmount', 2, NULL, N'Not enough free stock.'),
    (N'MsgCartItemNotFound', 1, NULL, N'Košík takovou položku nemá.'),
    (N'MsgCartItemNotFound', 2, NULL, N'The cart has no such item.'),
    (N'Registration', 1, NULL, N'Registrace'),
    (N'Registration', 2, NULL, N'Registration'),
    (N'SignedInAs', 1, NULL, N'Přihlášen jako'),
    (N'SignedInAs', 2, NULL, N'Signed in as'),
    (N'Person', 1, NULL, N'Osoba'),
    (N'Person', 2, NULL, N'Person'),
    (N'Firm', 1, NULL, N'Firma'),
    (N'Firm', 2, NULL, N'Firm'),
    (N'EmailLogin', 1, NULL, N'E-mail (přihlašovací jméno)'),
    (N'EmailLogin', 2, NULL, N'E-mail (login)'),
    (N'FirstName', 1, NULL, N'Jméno'),
    (N'FirstName', 2, NULL, N'First name'),
    (N'LastName', 1, NULL, N'Příjmení'),
    (N'LastName', 2, NULL, N'Last name'),
    (N'Phone', 1, NULL, N'Telefon'),
    (N'Phone', 2, NULL, N'Phone'),
    (N'Company', 1, NULL, N'Firma'),
    (N'Company', 2, NULL, N'Company'),
    (N'CompanyID', 1, NULL, N'IČO'),
    (N'CompanyID', 2, NULL, N'Company ID'),
    (N'VatID', 1, NULL, N'DIČ'),
    (N'VatID', 2, NULL, N'VAT ID'),
    (N'InvoiceAddress', 1, NULL, N'Fakturační adresa:'),
    (N'InvoiceAddress', 2, NULL, N'Invoice address:'),
    (N'Street', 1, NULL, N'Ulice'),
    (N'Street', 2, NULL, N'Street'),
    (N'StreetNo', 1, NULL, N'Č. p.'),
    (N'StreetNo', 2, NULL, N'No.'),
    (N'City', 1, NULL, N'Město'),
    (N'City', 2, NULL, N'City'),
    (N'ZipCode', 1, NULL, N'PSČ'),
    (N'ZipCode', 2, NULL, N'ZIP code'),
    (N'Register', 1, NULL, N'Registrovat'),
    (N'Register', 2, NULL, N'Register'),
    (N'MsgFormValueNotAllowed', 1, NULL, N'Formulář obsahuje nepovolenou hodnotu.'),
    (N'MsgFormValueNotAllowed', 2, NULL, N'The form contains a value that is not allowed.'),
    (N'MsgVatIdNotInRegister', 1, NULL, N'DIČ není v registru plátců DPH.'),
    (N'MsgVatIdNotInRegister', 2, NULL, N'The VAT ID is not in the VAT register.'),
    (N'MsgAccountExists', 1, NULL, N'Účet s tímto e-mailem již existuje.'),
    (N'MsgAccountExists', 2, NULL, N'An account with this e-mail already exists.'),
    (N'MsgAccountCreated', 1, NULL, N'Váš účet byl vytvořen.'),
    (N'MsgAccountCreated', 2, NULL, N'Your account was created.'),
    (N'MsgEMissingEntry', 1, NULL, N'Chybí povinný údaj: {0}'),
    (N'MsgEMissingEntry', 2, NULL, N'A required entry is missing: {0}'),
    (N'MsgENotValidEntry', 1, NULL, N'Údaj není platný: {0}'),
    (N'MsgENotValidEntry', 2, NULL, N'An entry is not valid: {0}'),
    (N'MsgENotValidZipForCountry', 1, NULL, N'PSČ neplatí pro zemi: {0}'),
    (N'MsgENotValidZipForCountry', 2, NULL, N'The postal code is not valid for the country: {0}'),
    (N'Search', 1, NULL, N'Hledat'),
    (N'Search', 2, NULL, N'Search'),
    (N'MsgEnterSearchPhrase', 1, NULL, N'Zadejte, co hledáte.'),
    (N'MsgEnterSearchPhrase', 2, NULL, N'Enter what to search for.'),
    (N'MsgNoSearchResults', 1, NULL, N'Hledání nenašlo žádné produkty.'),
    (N'MsgNoSearchResults', 2, NULL, N'No products match the search.'),
    (N'Error', 1, NULL, N'Chyba'),
    (N'Error', 2, NULL, N'Error'),
    (N'MsgHttpRequestValidationException', 1, NULL, N'Požadavek obsahuje nepovolenou hodnotu.'),
    (N'MsgHttpRequestValidationException', 2, NULL, N'The request contains a value that is not allowed.')
GO
INSERT INTO dbo.LAY_Image (strExternalID, intIDSchema, intIDLanguage, strPath, intWidth, intHeight, strAlt) VALUES ('logo', 1, NULL, 'img/logo.svg', 160, 40, 'Sample shop')
GO
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (1, 'Basic')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (1, 'NewItemDefinition', 'int', '7', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (1, 'ShopName', 'string', 'Sample shop', 1)
GO
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (2, 'LIVECHAT')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (2, 'Enabled', 'bool', 'false', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (2, 'Force', 'bool', 'true', 1)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (2, 'ScriptUrl', 'string', '', 2)
GO
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (3, 'COOKIES2022')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (3, 'Enabled', 'bool', 'true', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (3, 'Text', 'string', 'This shop uses cookies to keep your cart and settings.', 1)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (3, 'AcceptText', 'string', 'OK', 2)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (3, 'PolicyUrl', 'string', '', 3)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (3, 'ValidDays', 'int', '365', 4)
GO
