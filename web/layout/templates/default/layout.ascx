<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%--
  Layout of the sample shop (template set "default", LAY_Layout position "layout").
  ShopBasePage loads it with Page.LoadTemplate; <head runat="server"> becomes Page.Header (base href,
  schema style sheet, live chat are added there), <body runat="server"> receives the cookie bar.
  Shop tags are server controls with the prefix "shop"; their string attributes are evaluated by the
  Parser when they hold "shop:Tag(...)" or "$"-variables ($var.X = variable / current collection item
  value, $par.X = template parameter, $cfg.Section.Value = configuration value).
  Tags used by the templates of this set:
    shop:GetValue        Expression -> writes the value of the expression (HTML-encoded)
    shop:Link            Action, Params ("Name=value&..."), Text -> <a href="?action=Action&Params">Text</a>
    shop:Collection      Tag (collection tag name), PageSize, PageIdx, Ordering -> ItemTemplate per item,
                         EmptyTemplate when empty; inside, $var.<property> reads the current item
    shop:Pager           Collection (Identity of a shop:Collection) -> page links (PageIdx)
    shop:GetCart         Property -> a value of the cart (ItemsCount, TotalPrice, Currency)
    shop:IncludeTemplate Position -> renders the template of the layout position (mainbar, part1, ...)
--%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><shop:GetValue runat="server" Expression="$cfg.Basic.ShopName" /></title>
</head>
<body runat="server">
    <header class="top">
        <shop:Link runat="server" CssClass="logo" Action="DoChangeLevel" Params="Level=$var.DefaultLevelID" Text="$cfg.Basic.ShopName" />
        <div class="switches">
            <shop:Collection runat="server" ID="languages" Tag="Languages">
                <ItemTemplate><shop:Link runat="server" Action="DoChangeLanguage" Params="LangID=$var.IDLanguage" Text="$var.Code" /></ItemTemplate>
            </shop:Collection>
            <shop:Collection runat="server" ID="currencies" Tag="Currencies">
                <ItemTemplate><shop:Link runat="server" Action="DoChangeCurrency" Params="CurrID=$var.IDCurrency" Text="$var.Code" /></ItemTemplate>
            </shop:Collection>
        </div>
        <div class="cart">
            <shop:Link runat="server" Action="ShowCart" Params="" Text="Cart" />:
            <shop:GetCart runat="server" Property="ItemsCount" /> /
            <shop:GetCart runat="server" Property="TotalPrice" /> <shop:GetCart runat="server" Property="Currency" />
        </div>
    </header>
    <nav class="levels">
        <shop:Collection runat="server" ID="levels" Tag="LevelTree">
            <ItemTemplate><div class="level"><shop:Link runat="server" Action="DoChangeLevel" Params="Level=$var.IDLevel" Text="$var.Name" /></div></ItemTemplate>
        </shop:Collection>
    </nav>
    <main class="mainbar">
        <shop:IncludeTemplate runat="server" Position="mainbar" />
    </main>
</body>
</html>
