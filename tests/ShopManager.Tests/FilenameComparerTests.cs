/*
 * Checks how FilenameComparer names downloaded product files and finds them again. CreateFilename
 * must give the same name for the same object ID and URL, and CheckFile must find an existing
 * download in a folder by base name and extension.
 */
using System;
using System.IO;
using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>Names of downloaded product files.</summary>
   [Collection("InProcess")]
   public class FilenameComparerTests
   {
      public FilenameComparerTests()
      {
         InProcess.Start();
      }

      [Fact]
      public void CreatedNameIsStablePerObjectAndUrl()
      {
         var comparer = new FilenameComparer();
         string name = comparer.CreateFilename("12", "https://files.example/doc/manual.pdf?v=2");

         Assert.Equal(name, comparer.CreateFilename("12", "https://files.example/doc/manual.pdf?v=2"));
         // The query string is part of what the name is built from, so a changed version parameter
         // gives a new name.
         Assert.NotEqual(name, comparer.CreateFilename("12", "https://files.example/doc/manual.pdf?v=3"));
         Assert.StartsWith("12_", name);
         // The name holds no dot, so it carries no extension of its own.
         Assert.Equal(-1, name.IndexOfAny(new[] { '/', '\\', ':', '?', '*', '.', ' ' }));
      }

      /// <summary>An extension looks for that file, none for the name with any extension.</summary>
      [Theory]
      [InlineData("pdf", true, "12_abc.pdf")]
      [InlineData(".pdf", true, "12_abc.pdf")]
      [InlineData("", true, "12_abc.pdf")]
      [InlineData("doc", false, "")]
      [InlineData(null, false, "")]
      public void CheckFileFindsAnExistingDownload(string extension, bool found, string existing)
      {
         string folder = Path.Combine(InProcess.AppDir, "files", Guid.NewGuid().ToString("N"));
         // For the null row no folder is made, so CheckFile meets a missing folder.
         if (extension != null)
         {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "12_abc.pdf"), "x");
            // A longer name with the same prefix makes sure only an exact base-name match counts.
            File.WriteAllText(Path.Combine(folder, "12_abcd.pdf"), "x");
         }

         string existingName;
         // The null row is asked with "pdf", so it tests only the missing folder.
         Assert.Equal(found, new FilenameComparer().CheckFile("12_abc", extension ?? "pdf", folder, out existingName));
         Assert.Equal(existing, existingName);
      }
   }
}
