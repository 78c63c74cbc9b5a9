<%@ Page Language="C#" AutoEventWireup="true" Inherits="Quaretix.InShop.ShopManager.ShopBasePage" %>
