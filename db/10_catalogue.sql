-- Tables of the catalogue business objects (src/BusinessLayer/Catalogue, ExternalResources):
-- URL references (attached files and links) of shop objects, friendly URLs, external
-- resources of the templates (CSP), and the product filters of rights holders.
-- Sample rows that refer to the sample products and categories are in 95_catalogue_sample.sql
-- (they must load after 90_sample.sql).

-- A file set or link attached to a shop object (ISObject). intReferenceType:
-- 0 File, 1 Link, 2 Redirect, 3 WfImportPhoto. strFileList: file names separated by ';'
-- (language-independent references, under files\<intIDISObject>\).
CREATE TABLE dbo.URLReference (
    intIDURLReference INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    strGuid NVARCHAR(100) NULL,
    strURLAddress NVARCHAR(1000) NULL,
    strFileList NVARCHAR(2000) NULL,
    bitLangInDependent BIT NOT NULL DEFAULT 1,
    bitProtected BIT NOT NULL DEFAULT 0,
    intReferenceType INT NOT NULL DEFAULT 0
)
GO

-- Files of a language-dependent reference for one language (under files\<intIDISObject>_<code>\).
CREATE TABLE dbo.URLReferenceLangAttrs (
    intIDURLReference INT NOT NULL,
    intIDLanguage INT NOT NULL,
    strFileList NVARCHAR(2000) NULL,
    PRIMARY KEY (intIDURLReference, intIDLanguage)
)
GO

-- Friendly name (URL path) of a shop object; a row without a language serves all languages.
CREATE TABLE dbo.FriendlyUrl (
    intIDFriendlyUrl INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDISObject INT NOT NULL,
    intIDLanguage INT NULL,
    strUrl NVARCHAR(400) NOT NULL
)
GO

-- External resources found in the templates. intResourceType: 0 Script, 1 Style,
-- 2 StyleAttributeDirective, 3 Font, 4 Image, 5 Video, 6 Frame; intUrlType: 1 Url, 2 Path,
-- 3 Domain; intAllowance: 0 not evaluated, 1 allowed, 2 denied. A URL's parent is its path,
-- a path's parent its domain.
CREATE TABLE dbo.ExternalResource (
    intIDExternalResource INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strUrl NVARCHAR(1000) NOT NULL,
    intResourceType INT NOT NULL,
    intUrlType INT NOT NULL,
    intAllowance INT NOT NULL DEFAULT 0,
    intIDParentResource INT NULL,
    bitAutoAdded BIT NOT NULL DEFAULT 1,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- Use of an external resource by a template or page. intResourceUsageType: 0 Template,
-- 1 UserTemplate, 2 FrontPage.
CREATE TABLE dbo.ExternalResourceUsage (
    intIDExternalResourceUsage INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDExternalResource INT NOT NULL,
    strPagePath NVARCHAR(500) NOT NULL,
    intResourceUsageType INT NOT NULL DEFAULT 0,
    strSourceData NVARCHAR(2000) NULL,
    datCreatedOn DATETIME NOT NULL DEFAULT (GetDate())
)
GO

-- Product filter of a rights holder (role or account group). intFilterType: 0 disabling,
-- 1 enabling; intMode: 0 none, 1 priority_higher, 2 priority_higher_strict, 3 rh_strict,
-- 4 Override; strLevels / strManufacturers: IDs separated by ','; optional further conditions
-- in dbo.DYN_SelectConditionNode.
CREATE TABLE dbo.FilterForRightsHolder (
    intIDFilterForRightsHolder INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intIDRightsHolder INT NOT NULL,
    intFilterType INT NOT NULL DEFAULT 0,
    intMode INT NOT NULL DEFAULT 0,
    intPriority INT NOT NULL DEFAULT 0,
    bitEnabled BIT NOT NULL DEFAULT 1,
    strLevels NVARCHAR(400) NULL,
    strManufacturers NVARCHAR(400) NULL,
    intIDSelectConditionNode INT NULL
)
GO

-- ---- sample rows ----

-- External resources of the sample templates: a web-font style sheet with its path and domain.
INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded) VALUES ('https://fonts.example.net', 1, 3, 1, NULL, 0)
INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded) VALUES ('https://fonts.example.net/css/', 1, 2, 0, 1, 1)
INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded) VALUES ('https://fonts.example.net/css/roboto.css', 1, 1, 0, 2, 1)
INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded) VALUES ('https://cdn.example.org', 0, 3, 0, NULL, 1)
INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded) VALUES ('https://cdn.example.org/js/', 0, 2, 0, 4, 1)
INSERT INTO dbo.ExternalResource (strUrl, intResourceType, intUrlType, intAllowance, intIDParentResource, bitAutoAdded) VALUES ('https://cdn.example.org/js/slider.js', 0, 1, 0, 5, 1)
GO
INSERT INTO dbo.ExternalResourceUsage (intIDExternalResource, strPagePath, intResourceUsageType, strSourceData) VALUES (3, '~/layout/templates/default/main.htm', 0, '<link rel="stylesheet" href="https://fonts.example.net/css/roboto.css">')
INSERT INTO dbo.ExternalResourceUsage (intIDExternalResource, strPagePath, intResourceUsageType, strSourceData) VALUES (6, '~/layout/templates/default/productdetail.htm', 0, '<script src="https://cdn.example.org/js/slider.js"></script>')
GO

-- Examples, both switched off (customers = rights holder 1): hide the garden category (level 5),
-- and show its Nordic Tools products (manufacturer 2) again with a higher priority.
INSERT INTO dbo.FilterForRightsHolder (intIDRightsHolder, intFilterType, intMode, intPriority, bitEnabled, strLevels, strManufacturers) VALUES (1, 0, 0, 1, 0, '5', NULL)
INSERT INTO dbo.FilterForRightsHolder (intIDRightsHolder, intFilterType, intMode, intPriority, bitEnabled, strLevels, strManufacturers) VALUES (1, 1, 1, 2, 0, '5', '2')
GO
