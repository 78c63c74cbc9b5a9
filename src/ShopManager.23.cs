using System.Collections.Concurrent;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using Quaretix.InShop.BusinessLayer.Common;
using Quaretix.InShop.BusinessLayer.Common.Interface;
using Quaretix.InShop.ErrorLog;
using Quaretix.InShop.Misc.Caching;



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
