<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Product detail (position "mainbar" of the page identifier "productdetail"). --%>
<shop:Collection runat="server" ID="detail" Tag="SelectedProduct">
    <ItemTemplate>
        <h1><shop:GetValue runat="server" Expression="$var.Name" /></h1>
        <p>Code: <shop:GetValue runat="server" Expression="$var.Code" /></p>
        <p>In store: <shop:GetValue runat="server" Expression="$var.AmountInStore" /></p>
        <p class="price"><shop:GetValue runat="server" Expression="$var.Price" /></p>
        <shop:Link runat="server" Action="DoAddToCart" Params="IDProduct=$var.IDProduct&Amount=1" Text="Buy" />
    </ItemTemplate>
    <EmptyTemplate><p>The product was not found.</p></EmptyTemplate>
</shop:Collection>
