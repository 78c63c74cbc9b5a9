using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Quaretix.InShop.BusinessLayer;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>
   /// File removal: the file removers queue a removed reference's files in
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

      /// <summary>
      /// The admin stand-in deletes a sample category through the business layer: its ISObject
      /// is marked deleted and the level file remover deletes its thumbnail.
      /// </summary>
      [Fact]
      public void AdminStandInDeletesLevelWithItsThumbnail()
      {
         string thumb = Path.Combine(Site.WebDir, "catalogue", "levels", "thumbs", "garden.jpg");
         Directory.CreateDirectory(Path.GetDirectoryName(thumb));
         File.WriteAllText(thumb, "jpg");
         const string deleted = "SELECT bitIsDeleted FROM dbo.ISObject WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 5)";
         try
         {
            Site.Call("DeleteLevel", "idLevel", "5");
            Assert.True(Convert.ToBoolean(Site.Scalar(deleted)));
            Assert.False(File.Exists(thumb));
         }
         finally
         {
            Site.Exec("UPDATE dbo.ISObject SET bitIsDeleted = 0 WHERE intIDISObject = (SELECT intIDISObject FROM dbo.Level WHERE intIDLevel = 5)");
            Site.Exec("INSERT INTO dbo.Inlevels (intIDProduct, intIDLevel) SELECT intIDProduct, 5 FROM dbo.Product WHERE strCode LIKE 'GA-%' "
               + "AND intIDProduct NOT IN (SELECT intIDProduct FROM dbo.Inlevels WHERE intIDLevel = 5)");
         }
      }

      /// <summary>
      /// After the admin stand-in deletes a sample product, DELETEREMOVEDPRODUCTFILES deletes
      /// its queued file, though the deleted product's reference still lists it. A built-in file
      /// icon that the reference lists is shared by every item and is not queued.
      /// </summary>
      [Fact]
      public void QueuedFileOfDeletedProductIsDeleted()
      {
         string guid = Guid.NewGuid().ToString("N");
         object idObject = Site.Scalar("SELECT intIDISObject FROM dbo.Product WHERE strCode = 'CMP-1'");
         Site.Exec("INSERT INTO dbo.URLReference (intIDISObject, strGuid, strURLAddress, strFileList, intReferenceType) VALUES (@object, @guid, 'manual.pdf', 'manual.pdf;layout\\img\\fileicons\\pdf.png', 0)",
            "@object", idObject, "@guid", guid);
         string file = Path.Combine(Site.WebDir, "files", idObject.ToString(), "manual.pdf");
         Directory.CreateDirectory(Path.GetDirectoryName(file));
         File.WriteAllText(file, "manual");
         string icon = Path.Combine(Site.WebDir, "layout", "img", "fileicons", "pdf.png");
         Directory.CreateDirectory(Path.GetDirectoryName(icon));
         File.WriteAllText(icon, "png");
         try
         {
            Site.Call("DeleteProduct", "idProduct", Site.Scalar("SELECT intIDProduct FROM dbo.Product WHERE strCode = 'CMP-1'").ToString());
            Assert.Equal(1, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.FileRemove_UrlReference WHERE strRefGuid = @guid", "@guid", guid)));
            string finished = Site.RunAsyncAction("DELETEREMOVEDPRODUCTFILES");
            Assert.True(finished.Contains("Result: True"), finished);
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(icon));
         }
         finally
         {
            Site.Exec("UPDATE dbo.ISObject SET bitIsDeleted = 0 WHERE intIDISObject = @object", "@object", idObject);
            Site.Exec("DELETE FROM dbo.URLReference WHERE strGuid = @guid", "@guid", guid);
         }
      }
   }

   /// <summary>File removal in-process: a URL reference without an owner.</summary>
   [Collection("InProcess")]
   public class OwnerlessReferenceTests
   {
      /// <summary>
      /// A reference whose owner is gone has no files folder: deleting it neither deletes nor
      /// queues a file of a listed name elsewhere (here in the working folder).
      /// </summary>
      [Fact]
      public void DeletedReferenceWithoutOwnerRemovesNoFile()
      {
         InProcess.Start();
         string guid = Guid.NewGuid().ToString("N");
         string file = guid + ".pdf";
         File.WriteAllText(file, "manual");
         Site.Exec("INSERT INTO dbo.URLReference (intIDISObject, strGuid, strFileList, intReferenceType) VALUES (0, @guid, @file, 0)", "@guid", guid, "@file", file);
         try
         {
            using (var shop = new ShopManager("FileRemovalTests"))
            {
               URLReference reference;
               using (SqlDataReader r = shop.BusinessCore.DBEngineMod.ExecuteReader(CommandType.Text,
                  "SELECT " + URLReference.Columns + " FROM dbo.URLReference WHERE strGuid = @guid", new SqlParameter("@guid", guid)))
               {
                  Assert.True(r.Read());
                  reference = new URLReference(shop.BusinessCore, null, r);
               }
               reference.SignedAsDeleted(true);
               reference.Save();
            }
            Assert.True(File.Exists(file));
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM dbo.FileRemove_UrlReference WHERE strRefGuid = @guid", "@guid", guid)));
         }
         finally
         {
            File.Delete(file);
            Site.Exec("DELETE FROM dbo.FileRemove_UrlReference WHERE strRefGuid = @guid", "@guid", guid);
            Site.Exec("DELETE FROM dbo.URLReference WHERE strGuid = @guid", "@guid", guid);
         }
      }
   }
}
