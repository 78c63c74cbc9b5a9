using System;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Error logging.</summary>
   [Collection("Site")]
   public class LoggingTests
   {
      /// <summary>
      /// A failing async action handler writes its error through sp_write_log_error into
      /// dbo.Log_Errors (severity 1, module 999, the handler's action) and into Logs/AsyncActions.log.
      /// </summary>
      [Fact]
      public void HandlerErrorLandsInErrorLogAndFileLog()
      {
         int lastRow = Convert.ToInt32(Site.Scalar("SELECT IsNull(MAX(intIDRow), 0) FROM dbo.Log_Errors"));

         Site.Call("InvokeAsyncAction", "actionName", "", "targetID", "2", "parameters", "");

         Assert.True(Site.WaitFor(() => Convert.ToInt32(Site.Scalar(
            "SELECT COUNT(*) FROM dbo.Log_Errors WHERE intIDRow > @row AND intSeverity = 1 AND intIDModule = 999 "
            + "AND strAction = 'callProcessActionAsync-' AND strError LIKE '%ActionName cannot be empty%'", "@row", lastRow)) > 0));
         Assert.Contains("callProcessActionAsync-: System.ArgumentNullException", Site.ReadLog("AsyncActions.log"));
      }
   }
}
