namespace Quaretix.InShop.ShopManager.WebServices {
    using System.Web.Services;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Quaretix.InShop.ShopManager.AppChecks;
    using Quaretix.InShop.ShopManager.TempProductReservations;
    using Quaretix.InShop.BusinessLayer;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void WriteToLogCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
}
