<%@ WebService Language="C#" Class="Quaretix.InShop.ShopManager.WebServices.MiscWebService, Quaretix.InShop.ShopManager" %>
