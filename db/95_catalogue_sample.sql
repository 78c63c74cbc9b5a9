-- Sample rows of the catalogue objects (src/BusinessLayer/Catalogue) that refer to the sample
-- categories and products of 90_sample.sql, so this file loads after it: category types,
-- pictures and unique IDs, the definitions of the sample product save rules, friendly URLs and
-- URL references (attached files).

-- Category tree: 1 Shop (root) > 2 Electronics (department) > 3 Phones, 4 Notebooks; 5 Garden (department)
UPDATE dbo.Level SET intLevelType = 1 WHERE intIDLevel IN (2, 5)
UPDATE dbo.Level SET strThumbnail = 'phones.jpg', strPicture = 'phones-big.jpg' WHERE intIDLevel = 3
UPDATE dbo.Level SET strThumbnail = 'notebooks.jpg', strPicture = 'notebooks-big.jpg' WHERE intIDLevel = 4
UPDATE dbo.Level SET strThumbnail = 'garden.jpg' WHERE intIDLevel = 5
UPDATE dbo.ISObject SET strUniqueID = 'shop' WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 1)
UPDATE dbo.ISObject SET strUniqueID = 'electronics' WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 2)
UPDATE dbo.ISObject SET strUniqueID = 'phones' WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 3)
UPDATE dbo.ISObject SET strUniqueID = 'notebooks' WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 4)
UPDATE dbo.ISObject SET strUniqueID = 'garden' WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 5)
UPDATE dbo.ISObject SET strUniqueID = (SELECT Product.strCode FROM dbo.Product WHERE Product.intIDISObject = ISObject.intIDISObject)
    WHERE intIDISObject IN (SELECT intIDISObject FROM dbo.Product)
GO

-- Save rules: sold-out products are forbidden for sale; products with codes PH-4.. are marked
-- as new (inactive rule).
UPDATE dbo.ProductSaveRule SET intOrder = 1, strConditionField = 'AmountInStore', strConditionOperator = '<=', strConditionValue = '0', strTargetField = 'Forbidden', strTargetValue = '1'
    WHERE intIDProductSaveRule = 1
UPDATE dbo.ProductSaveRule SET intOrder = 2, strConditionField = 'Code', strConditionOperator = 'like', strConditionValue = 'PH-4%', strTargetField = 'NewBie', strTargetValue = '1'
    WHERE intIDProductSaveRule = 2
GO

-- Friendly URLs of the categories and of two products.
INSERT INTO dbo.FriendlyUrl (intIDISObject, intIDLanguage, strUrl) SELECT intIDISObject, NULL, 'elektronika' FROM dbo.Level WHERE intIDLevel = 2
INSERT INTO dbo.FriendlyUrl (intIDISObject, intIDLanguage, strUrl) SELECT intIDISObject, NULL, 'elektronika/telefony' FROM dbo.Level WHERE intIDLevel = 3
INSERT INTO dbo.FriendlyUrl (intIDISObject, intIDLanguage, strUrl) SELECT intIDISObject, NULL, 'elektronika/notebooky' FROM dbo.Level WHERE intIDLevel = 4
INSERT INTO dbo.FriendlyUrl (intIDISObject, intIDLanguage, strUrl) SELECT intIDISObject, NULL, 'zahrada' FROM dbo.Level WHERE intIDLevel = 5
INSERT INTO dbo.FriendlyUrl (intIDISObject, intIDLanguage, strUrl) SELECT intIDISObject, NULL, 'telefon-acme-one' FROM dbo.Product WHERE intIDProduct = 1
INSERT INTO dbo.FriendlyUrl (intIDISObject, intIDLanguage, strUrl) SELECT intIDISObject, NULL, 'notebook-acme-14' FROM dbo.Product WHERE intIDProduct = 4
GO

-- URL references: a manual (PDF) and a protected licence file of product 1, links of products 4 and 2.
INSERT INTO dbo.URLReference (intIDISObject, strGuid, strURLAddress, strFileList, bitLangInDependent, bitProtected, intReferenceType)
    SELECT intIDISObject, '2f1d6c9e-0c1a-4a52-9a55-1b7f0e5d7a01', 'manual.pdf', 'manual.pdf;manual-short.pdf', 1, 0, 0 FROM dbo.Product WHERE intIDProduct = 1
INSERT INTO dbo.URLReference (intIDISObject, strGuid, strURLAddress, strFileList, bitLangInDependent, bitProtected, intReferenceType)
    SELECT intIDISObject, '2f1d6c9e-0c1a-4a52-9a55-1b7f0e5d7a02', 'licence.txt', 'licence.txt', 1, 1, 0 FROM dbo.Product WHERE intIDProduct = 1
INSERT INTO dbo.URLReference (intIDISObject, strGuid, strURLAddress, strFileList, bitLangInDependent, bitProtected, intReferenceType)
    SELECT intIDISObject, '2f1d6c9e-0c1a-4a52-9a55-1b7f0e5d7a03', 'https://www.example.com/acme-14', '', 1, 0, 1 FROM dbo.Product WHERE intIDProduct = 4
-- a picture of product 2 linked from the supplier's server (the service stand-in), for downloadproductfiles
INSERT INTO dbo.URLReference (intIDISObject, strGuid, strURLAddress, strFileList, bitLangInDependent, bitProtected, intReferenceType)
    SELECT intIDISObject, '2f1d6c9e-0c1a-4a52-9a55-1b7f0e5d7a04', 'http://127.0.0.1:8125/files/acme-one.png', '', 1, 0, 1 FROM dbo.Product WHERE intIDProduct = 2
GO
