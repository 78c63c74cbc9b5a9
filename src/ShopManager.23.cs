using System.Collections.Concurrent;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;



using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.ShopManager.TempProductReservations;
using System.Net.Http;


namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager
    {
    }
}
