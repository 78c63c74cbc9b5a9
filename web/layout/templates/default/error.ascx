<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Error page (position "mainbar" of the page identifier "error"); the layout shows the error's message. --%>
<h1><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Error')" /></h1>
