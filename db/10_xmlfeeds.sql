-- Product flags the XML feeds list by (FeedWriter; a feed lists such products only when set to):
-- bitXmlForbidden excluded from the feeds (ShowXmlForbidden), bitHidden hidden in the shop
-- (ShowHidden), bitSaleForbidden not for sale (ShowSaleForbidden).
ALTER TABLE dbo.Product ADD bitXmlForbidden BIT NOT NULL DEFAULT 0, bitHidden BIT NOT NULL DEFAULT 0, bitSaleForbidden BIT NOT NULL DEFAULT 0
GO
-- Sample shop configuration that the XML-feed export reads (ShopManager.getElectronicGoodsSetting
-- reads "ElectronicGoods"/"Enabled" without a default, so the section must exist).
INSERT INTO dbo.LAY_ConfigTag (intIDTag, strName) VALUES (60, 'ElectronicGoods')
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (60, 'Enabled', 'bool', 'false', 0)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (60, 'InAdvancePaymentsOnly', 'bool', 'false', 1)
GO
INSERT INTO dbo.LAY_ConfigTagProperty (intIDTag, strName, strType, strValue, intOrder) VALUES (60, 'InAdvancePaymentsWithHire', 'bool', 'false', 2)
GO
