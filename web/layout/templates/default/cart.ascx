<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Cart (position "mainbar" of the page identifier "cart"): its items and total. --%>
<h1><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Cart')" /></h1>
<shop:Collection runat="server" ID="cartitems" Tag="CartItems">
    <ItemTemplate>
        <div class="cartitem">
            <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Name')" /> &times; <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Amount')" />
            = <shop:GetValue runat="server" Expression="shop:GetVarValue(Name='Price')" /> <shop:GetCart runat="server" Property="Currency" />
            <shop:Link runat="server" Action="DoRemoveFromCart" Params="IDCartItem=shop:GetVarValue(Name='IDCartItem')" Text="shop:Config(config='Texts.Remove')" />
        </div>
    </ItemTemplate>
    <EmptyTemplate><p><shop:GetValue runat="server" Expression="shop:Config(config='Texts.CartEmpty')" /></p></EmptyTemplate>
</shop:Collection>
<p class="total"><shop:GetValue runat="server" Expression="shop:Config(config='Texts.Total')" /> <shop:GetCart runat="server" Property="TotalPrice" /> <shop:GetCart runat="server" Property="Currency" /></p>
