<%@ Application Language="C#" %>
<script runat="server">
    // The shop's start: restores the async actions that the last run left unfinished, runs the
    // start-up checks of the database (ShopManager.AsyncProcessing.cs) and registers the
    // validators of the licence's restrictions that the business layer's saves consult
    // (ShopManager.QueryStringsAndTaxID.cs).
    void Application_Start(object sender, EventArgs e)
    {
        Quaretix.InShop.ShopManager.ShopManager.LoadUnfinishedAsyncTasks(DateTime.Now);
        Quaretix.InShop.ShopManager.ShopManager.RunStartupAppChecksAsync();
        System.Threading.Tasks.Task.Run(async () =>
        {
            using (var shopManager = new Quaretix.InShop.ShopManager.ShopManager("Application_Start"))
                await shopManager.CreateCoreRestrictionValidatorsAsync();
        });
    }
</script>
