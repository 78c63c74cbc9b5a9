<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Admin login (position "mainbar" of the page identifier "adminlogin"): the form posts UserName and
     Password with the action AdminLogin, which logs in through ShopManager.DoAdminLogin. --%>
<h1><shop:GetValue runat="server" Expression="shop:Config(config='Texts.AdminLogin')" /></h1>
<form method="post" action="/">
    <input type="hidden" name="action" value="AdminLogin" />
    <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.UserName')" /> <input type="text" name="UserName" /></label>
    <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Password')" /> <input type="password" name="Password" /></label>
    <button type="submit"><shop:GetValue runat="server" Expression="shop:Config(config='Texts.LogIn')" /></button>
</form>
