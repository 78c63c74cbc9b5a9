<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Product detail (position "mainbar" of the page identifier "productdetail"). --%>
<shop:Collection runat="server" ID="detail" Tag="SelectedProduct">
    <ItemTemplate>
        <h1><shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Name')" /></h1>
        <p><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Code')" /> <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Code')" /></p>
        <p><shop:GetValue runat="server" Expression="shop:Config(config='Texts.InStore')" /> <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='AmountInStore')" /></p>
        <p class="price"><shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Price')" /> <shop:GetCart runat="server" Property="Currency" /></p>
        <shop:Link runat="server" Action="DoAddToCart" Params="IDProduct=shop:GetVarValue(Name='IDProduct')&Amount=1" Text="shop:Config(config='Texts.Buy')" />
    </ItemTemplate>
    <EmptyTemplate><p><shop:GetValue runat="server" Expression="shop:Config(config='Texts.ProductNotFound')" /></p></EmptyTemplate>
</shop:Collection>
