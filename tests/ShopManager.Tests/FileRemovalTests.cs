using System;
using System.IO;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>
   /// File removal (job 16): the file removers queue a removed reference's files in
   /// dbo.FileRemove_UrlReference (sp_insert_FileRemove_UrlReference, path relative to the files
   /// folder); the DELETEREMOVEDPRODUCTFILES async action deletes them and empties the queue.
   /// </summary>
   [Collection("Site")]
   public class FileRemovalTests
   {
      [Theory]
      [InlineData(false, false)]
      [InlineData(true, true)]
      public void QueuedFileIsDeletedUnlessAnotherReferenceListsIt(bool listedAgain, bool kept)
      {
         string folder = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
         string file = Path.Combine(Site.WebDir, "files", folder, "manual.pdf");
         Directory.CreateDirectory(Path.GetDirectoryName(file));
         File.WriteAllText(file, "manual");
         int idObject = Math.Abs(folder.GetHashCode() % 100000) + 900000;
         if (listedAgain)
            Site.Exec("INSERT INTO dbo.URLReference (intIDISObject, strGuid, strFileList, intReferenceType) VALUES (@object, @guid, 'manual.pdf', 0)",
               "@object", idObject, "@guid", folder);
         Site.Exec("EXEC dbo.sp_insert_FileRemove_UrlReference @ref, @object, @guid, @path, 'test'",
            "@ref", 1, "@object", idObject, "@guid", folder, "@path", folder + "\\manual.pdf");

         string finished = Site.RunAsyncAction("DELETEREMOVEDPRODUCTFILES");
         Assert.True(finished.Contains("Result: True"), finished);

         Assert.Equal(kept, File.Exists(file));
         Assert.Equal(0, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.FileRemove_UrlReference WHERE strRefGuid = @guid", "@guid", folder)));
      }
   }
}
