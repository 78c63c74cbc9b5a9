-- Layout configuration of the sample shop's product list read by the shop manager's catalogue
-- code (ShopManager.Filters/SearchFilters/ViewFiltersAndLevels: Basic1 ImplicitOrdering /
-- IsDescOrdering / InitialTemplate, the display type's Ordering / IsDescOrdering); loaded after
-- 10_layout.sql, which creates the tables.
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (10, 'Basic1')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (10, 'ImplicitOrdering', 'string', 'ProductName', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (10, 'IsDescOrdering', 'bool', 'false', 1)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (10, 'InitialTemplate', 'string', 'ProductList', 2)
GO
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (11, 'ProductList')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (11, 'Ordering', 'string', 'inherited', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (11, 'IsDescOrdering', 'bool', 'false', 1)
GO

-- The obliged entries of the registration form (action DoCreateAccount; the firm's entries are left
-- out for a person) and checkvalidity: the form's entries are checked by the Shop.InputValidation
-- patterns of config.xml.
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (12, 'ObligedRegistrationEntries')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Account.Email', 'bool', 'true', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Account.Password', 'bool', 'true', 1)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.FirstName', 'bool', 'true', 2)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.LastName', 'bool', 'true', 3)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.Firm.CompanyName', 'bool', 'true', 4)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.Firm.TaxID', 'bool', 'true', 5)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.InvoiceAddress.Street', 'bool', 'true', 6)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.InvoiceAddress.City', 'bool', 'true', 7)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.InvoiceAddress.ZipCode', 'bool', 'true', 8)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'Subject.InvoiceAddress.CountryTextCode', 'bool', 'true', 9)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (12, 'checkvalidity', 'bool', 'true', 10)
GO

-- a shop administrator of the sample shop (role 2) for the admin login (action DoLoginAsAdmin):
-- user admin, password admin-sample
INSERT INTO dbo.Account (strUsername, strPasswordSalt, strPasswordHash, strEmail, intIDRole, intIDLanguage, intIDCurrency, intIDSubject, bitAnonymous, bitDealer, bitHasOnlyEndPrices, bitEnabled, datCreatedOn)
VALUES ('admin', 'a1b2c3d4e5f60718', 'a8fe7a528c3db849153a9212edc328ed71d7ce7bf0f3f7ce9bfd0fee5f9e0745', 'admin@sample-shop.test', 2, NULL, NULL, NULL, 0, 0, 0, 1, GetDate())
GO
