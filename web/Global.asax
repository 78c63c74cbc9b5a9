<%@ Application Language="C#" %>
<script runat="server">
    // The shop's start: restores the async actions that the last run left unfinished and runs the
    // start-up checks of the database (ShopManager.3.cs).
    void Application_Start(object sender, EventArgs e)
    {
        Quaretix.InShop.ShopManager.ShopManager.LoadUnfinishedAsyncTasks(DateTime.Now);
        Quaretix.InShop.ShopManager.ShopManager.RunStartupAppChecksAsync();
    }
</script>
