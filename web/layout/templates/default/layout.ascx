<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%--
  Layout of the sample shop (template set "default", LAY_Layout position "layout").
  ShopBasePage loads it with Page.LoadTemplate; <head runat="server"> becomes Page.Header (base href,
  schema style sheet, live chat are added there), <body runat="server"> receives the cookie bar.
  Shop tags are server controls with the prefix "shop"; their string attributes are evaluated by the
  Parser (ShopManager.GetTagParams) when they hold "shop:Tag(...)": shop:GetVarValue(Name='X') = variable /
  current collection item value, shop:GetTemplateParameter(Parameter='X') = request parameter,
  shop:Config(config='Section.Value') = configuration value. (The Parser gives an empty value for an
  expression that is a lone $-variable, so the tag forms are used.) The texts of the templates are
  shop:Config(config='Texts.X'): the text X of dbo.LAY_Text in the visitor's language.
  Tags used by the templates of this set (src/Modules/Tags, tags of src/Modules/Modules/Frontend):
    shop:GetValue        Expression -> writes the value of the expression (HTML-encoded)
    shop:Link            Action, Params ("Name=value&...", values may be shop: expressions) -> <a href="/?action=Action&Params">;
                         Url (an expression) instead of Action/Params; Text (an expression) or the content as the text
    shop:Collection      Tag (collection tag name), PageSize, PageIdx -> ItemTemplate per item of the page,
                         EmptyTemplate when empty; inside, shop:GetVarValue(Name='<property>') reads the current item
    shop:Pager           Collection (ID of a shop:Collection of the product list) -> page links
    shop:GetCart         Property -> a value of the cart (ItemsCount, TotalPrice, Currency)
    shop:IncludeTemplate Position -> renders the template of the layout position (mainbar, part1, ...)
  Visitor actions: DoChangeLevel (Level, ordering, ordertype, PageIdx), DoChangeLanguage (LangID),
  DoChangeCurrency (CurrID), DoViewProductDetail (IDProduct), ShowCart, DoAddToCart (IDProduct, Amount),
  DoRemoveFromCart (IDCartItem).
  The search field sends DoSearch (SEARCHPHRASE; also ParamID_<IDProperty>, ordering, ordertype,
  PageIdx) to scripts/shop.aspx.
--%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><shop:GetValue runat="server" Expression="shop:Config(config='Basic.ShopName')" /></title>
</head>
<body runat="server">
    <header class="top">
        <shop:Link runat="server" CssClass="logo" Action="DoChangeLevel" Params="Level=shop:GetVarValue(Name='DefaultLevelID')" Text="shop:Config(config='Basic.ShopName')" />
        <div class="switches">
            <shop:Collection runat="server" ID="languages" Tag="Languages">
                <ItemTemplate><shop:Link runat="server" Action="DoChangeLanguage" Params="LangID=shop:GetVarValue(Name='IDLanguage')" Text="shop:GetVarValue(Name='Code')" /></ItemTemplate>
            </shop:Collection>
            <shop:Collection runat="server" ID="currencies" Tag="Currencies">
                <ItemTemplate><shop:Link runat="server" Action="DoChangeCurrency" Params="CurrID=shop:GetVarValue(Name='IDCurrency')" Text="shop:GetVarValue(Name='Code')" /></ItemTemplate>
            </shop:Collection>
        </div>
        <form class="search" method="get" action="scripts/shop.aspx">
            <input type="hidden" name="action" value="dosearch" />
            <input type="search" name="SEARCHPHRASE" />
            <button type="submit"><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Search')" /></button>
        </form>
        <div class="cart">
            <shop:Link runat="server" Action="ShowCart" Text="shop:Config(config='Texts.Cart')" />:
            <shop:GetCart runat="server" Property="ItemsCount" /> /
            <shop:GetCart runat="server" Property="TotalPrice" /> <shop:GetCart runat="server" Property="Currency" />
        </div>
        <shop:Link runat="server" CssClass="register" Action="DoCreateAccount" Text="shop:Config(config='Texts.Register')" />
    </header>
    <nav class="levels">
        <shop:Collection runat="server" ID="levels" Tag="LevelTree">
            <ItemTemplate><div class="level"><shop:Link runat="server" CssClass="shop:GetVarValue(Name='CssClass')" Action="DoChangeLevel" Params="Level=shop:GetVarValue(Name='IDLevel')" Text="shop:GetVarValue(Name='Name')" /></div></ItemTemplate>
        </shop:Collection>
    </nav>
    <div class="message"><shop:GetValue runat="server" Expression="shop:ErrorMessages()" /></div>
    <main class="mainbar">
        <shop:IncludeTemplate runat="server" Position="mainbar" />
    </main>
</body>
</html>
