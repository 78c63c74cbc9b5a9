<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Registration (position "mainbar" of the page identifier "register"): one form posted to the action
     DoCreateAccount; its obliged entries are the configuration section ObligedRegistrationEntries. --%>
<h1><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Registration')" /></h1>
<p class="user"><shop:GetValue runat="server" Expression="shop:Config(config='Texts.SignedInAs')" /> <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='BusinessCore.UserSession.UserAccount.Username')" /></p>
<form method="post" action="?action=DoCreateAccount">
    <p><label><input type="radio" name="RegType" value="person" checked="checked" /> <shop:GetValue runat="server" Expression="shop:Config(config='Texts.Person')" /></label>
        <label><input type="radio" name="RegType" value="firm" /> <shop:GetValue runat="server" Expression="shop:Config(config='Texts.Firm')" /></label></p>
    <p><label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.EmailLogin')" /> <input name="Account.Email" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Password')" /> <input type="password" name="Account.Password" /></label></p>
    <p><label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.FirstName')" /> <input name="Subject.FirstName" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.LastName')" /> <input name="Subject.LastName" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Phone')" /> <input name="Subject.Phone" /></label></p>
    <p><label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Company')" /> <input name="Subject.Firm.CompanyName" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.CompanyID')" /> <input name="Subject.Firm.CompanyID" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.VatID')" /> <input name="Subject.Firm.TaxID" /></label></p>
    <p><shop:GetValue runat="server" Expression="shop:Config(config='Texts.InvoiceAddress')" /> <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Street')" /> <input name="Subject.InvoiceAddress.Street" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.StreetNo')" /> <input name="Subject.InvoiceAddress.StreetNo" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.City')" /> <input name="Subject.InvoiceAddress.City" /></label>
        <label><shop:GetValue runat="server" Expression="shop:Config(config='Texts.ZipCode')" /> <input name="Subject.InvoiceAddress.ZipCode" /></label>
        <select name="Subject.InvoiceAddress.CountryTextCode"><option>CZ</option><option>SK</option><option>DE</option><option>AT</option><option>PL</option></select></p>
    <p><button type="submit"><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Register')" /></button></p>
</form>
