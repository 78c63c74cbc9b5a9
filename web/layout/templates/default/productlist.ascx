<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Product list of the selected category (position "mainbar"): ordering links, the page of products, paging. --%>
<h1><shop:GetValue runat="server" Expression="shop:GetVarValue(Name='SelectedLevel.Name')" /></h1>
<div class="ordering">
    <shop:Link runat="server" Url="shop:GetProductListProperty(Property='orderingurl', Ordering='ProductName', OrderType=0)" Text="shop:Config(config='Texts.OrderName')" />
    <shop:Link runat="server" Url="shop:GetProductListProperty(Property='orderingurl', Ordering='ProductName', OrderType=1)" Text="shop:Config(config='Texts.OrderNameDesc')" />
    <shop:Link runat="server" Url="shop:GetProductListProperty(Property='orderingurl', Ordering='ProductCatalogueNumber', OrderType=0)" Text="shop:Config(config='Texts.OrderCode')" />
    <shop:Link runat="server" Url="shop:GetProductListProperty(Property='orderingurl', Ordering='AmountInStore', OrderType=1)" Text="shop:Config(config='Texts.OrderInStore')" />
</div>
<shop:Collection runat="server" ID="products" Tag="ProductList" PageSize="4" PageIdx="shop:GetTemplateParameter(Parameter='PageIdx')">
    <ItemTemplate>
        <div class="product">
            <shop:Link runat="server" Action="DoViewProductDetail" Params="IDProduct=shop:GetVarValue(Name='IDProduct')" Text="shop:GetVarValue(Name='Name')" />
            <span class="price"><shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Price')" /> <shop:GetCart runat="server" Property="Currency" /></span>
            <shop:Link runat="server" Action="DoAddToCart" Params="IDProduct=shop:GetVarValue(Name='IDProduct')&Amount=1" Text="shop:Config(config='Texts.Buy')" />
        </div>
    </ItemTemplate>
    <EmptyTemplate><p><shop:GetValue runat="server" Expression="shop:Config(config='Texts.NoProducts')" /></p></EmptyTemplate>
</shop:Collection>
<shop:Pager runat="server" Collection="products" />
