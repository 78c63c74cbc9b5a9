<%@ Control Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="shop" Namespace="Quaretix.InShop.Modules.Tags" Assembly="Quaretix.InShop.ShopManager" %>
<%-- Product list of the selected category (position "mainbar"): ordering links, the page of products, paging. --%>
<h1><shop:GetValue runat="server" Expression="$var.LevelName" /></h1>
<div class="ordering">
    <shop:Link runat="server" Action="DoChangeOrdering" Params="Ordering=Name" Text="Name" />
    <shop:Link runat="server" Action="DoChangeOrdering" Params="Ordering=Price" Text="Price" />
    <shop:Link runat="server" Action="DoChangeOrdering" Params="Ordering=Price&OrderingDesc=1" Text="Price (desc)" />
</div>
<shop:Collection runat="server" ID="products" Tag="ProductList" PageSize="10" PageIdx="$par.PageIdx" Ordering="$var.Ordering">
    <ItemTemplate>
        <div class="product">
            <shop:Link runat="server" Action="DoShowProduct" Params="IDProduct=$var.IDProduct" Text="$var.Name" />
            <span class="price"><shop:GetValue runat="server" Expression="$var.Price" /></span>
            <shop:Link runat="server" Action="DoAddToCart" Params="IDProduct=$var.IDProduct&Amount=1" Text="Buy" />
        </div>
    </ItemTemplate>
    <EmptyTemplate><p>No products.</p></EmptyTemplate>
</shop:Collection>
<shop:Pager runat="server" Collection="products" />
