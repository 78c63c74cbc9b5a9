<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Registration (position "mainbar" of the page identifier "register"): one form posted to the action
     DoCreateAccount; its obliged entries are the configuration section ObligedRegistrationEntries. --%>
<h1>Registration</h1>
<p class="user">Signed in as <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='BusinessCore.UserSession.UserAccount.Username')" /></p>
<form method="post" action="?action=DoCreateAccount">
    <p><label><input type="radio" name="RegType" value="person" checked="checked" /> Person</label>
        <label><input type="radio" name="RegType" value="firm" /> Firm</label></p>
    <p><label>E-mail (login) <input name="Account.Email" /></label>
        <label>Password <input type="password" name="Account.Password" /></label></p>
    <p><label>First name <input name="Subject.FirstName" /></label>
        <label>Last name <input name="Subject.LastName" /></label>
        <label>Phone <input name="Subject.Phone" /></label></p>
    <p><label>Company <input name="Subject.Firm.CompanyName" /></label>
        <label>Company ID <input name="Subject.Firm.CompanyID" /></label>
        <label>VAT ID <input name="Subject.Firm.TaxID" /></label></p>
    <p>Invoice address: <label>Street <input name="Subject.InvoiceAddress.Street" /></label>
        <label>No. <input name="Subject.InvoiceAddress.StreetNo" /></label>
        <label>City <input name="Subject.InvoiceAddress.City" /></label>
        <label>ZIP code <input name="Subject.InvoiceAddress.ZipCode" /></label>
        <select name="Subject.InvoiceAddress.CountryTextCode"><option>CZ</option><option>SK</option><option>DE</option><option>AT</option><option>PL</option></select></p>
    <p><button type="submit">Register</button></p>
</form>
