/*
 * Works through queued file removals, and downloads linked product files into the shop's files
 * folder. The removal action reads the whole queue in row order. It keeps a file whose name
 * another reference of the same non-deleted object still lists; otherwise it deletes the file and
 * a folder the deletion leaves empty, and it drops the queue row either way. The download action
 * reads the non-protected link references of non-deleted products, filters them by scheme, host
 * and extension, and then downloads the file or reuses one under the object's folder. It then
 * turns the reference into a file reference. Both actions check for abort per item and report
 * progress against the list read at the start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.ShopManager;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "DeleteRemovedProductFiles": deletes the files the file removers queued in
    /// dbo.FileRemove_UrlReference (paths relative to the shop's files folder, or full paths) and
    /// removes their rows; a file that another reference of the same object lists again is kept,
    /// unless the object is deleted. Empty object folders are removed too.
    /// </summary>
    public class DeleteRemovedProductFilesAction : AdminActionProcessor
    {
        public DeleteRemovedProductFilesAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "DeleteRemovedProductFiles"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Item1 is the queue row ID, Item2 the object ID (0 when NULL), Item3 the stored path
            // and Item4 the reference ID. The queue is read in full before the loop deletes any
            // row.
            List<Tuple<int, int, string, int>> queued = new List<Tuple<int, int, string, int>>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT intIDRow, intIDISObject, strFilePath, intIDUrlReference FROM dbo.FileRemove_UrlReference ORDER BY intIDRow"))
            {
                while (await r.ReadAsync())
                    queued.Add(Tuple.Create(Convert.ToInt32(r[0]), r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]), Convert.ToString(r[2]), Convert.ToInt32(r[3])));
            }

            Phase(abortable, "Delete files");
            int deleted = 0;
            int kept = 0;
            int done = 0;
            foreach (Tuple<int, int, string, int> item in queued)
            {
                if (IsAborted(abortable))
                    return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };

                // Backslashes become slashes so Path.GetFileName finds the name in either form.
                // Only the name, not its folder, is compared against the other references' lists.
                string relative = item.Item3.Replace('\\', '/');
                string fileName = Path.GetFileName(relative);
                // A row without an object (NULL read as 0) skips the check, and its file is
                // deleted directly.
                if (item.Item2 > 0 && await isStillListed(item.Item2, item.Item4, fileName))
                {
                    kept++;
                }
                else
                {
                    string path = resolve(relative);
                    // A missing file, or a relative path that resolves outside the folder, counts
                    // as neither deleted nor kept, but its queue row is still removed below.
                    if (path != null && File.Exists(path))
                    {
                        File.Delete(path);
                        deleted++;
                        Write(logger, "DeleteRemovedProductFiles: deleted " + path);
                        // Only the file's own folder is removed, only when it is now empty, and
                        // never when it is the files folder itself; parent folders are left alone.
                        string dir = Path.GetDirectoryName(path);
                        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0
                            && !string.Equals(Path.GetFullPath(dir).TrimEnd('/', '\\'), Path.GetFullPath(FilesFolder).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase))
                            Directory.Delete(dir);
                    }
                }
                // The row is removed in every branch, so a kept file is not checked again on a
                // later run.
                await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                    "DELETE FROM dbo.FileRemove_UrlReference WHERE intIDRow = @id", new SqlParameter("@id", item.Item1));
                done++;
                Progress(abortable, done, queued.Count);
            }
            string message = string.Format("Removed product files: {0} queued, {1} deleted, {2} kept (still used).", queued.Count, deleted, kept);
            Write(logger, message);
            return Done(message);
        }

        private string resolve(string relative)
        {
            // A rooted path is returned as it is, without the folder check below.
            if (Path.IsPathRooted(relative))
                return relative;
            // GetFullPath resolves ".." segments before the prefix test, so a path such as
            // "12/../../x" ends above the folder and yields null.
            string full = Path.GetFullPath(Path.Combine(FilesFolder, relative));
            // nothing outside the files folder is deleted
            if (!full.StartsWith(Path.GetFullPath(FilesFolder), StringComparison.OrdinalIgnoreCase))
                return null;
            return full;
        }

        /// <summary>
        /// True when a reference of the object other than the queued one lists the file and the
        /// object is not deleted (a deleted object keeps its reference rows).
        /// </summary>
        private async Task<bool> isStillListed(int idISObject, int idReference, string fileName)
        {
            // Leaving out the queued reference stops it from keeping its own file. When the object
            // is deleted the query returns no rows, so the result is false.
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT strFileList FROM dbo.URLReference WHERE intIDISObject = @id AND intIDURLReference <> @ref AND strFileList IS NOT NULL " +
                "AND NOT EXISTS (SELECT 1 FROM dbo.ISObject WHERE ISObject.intIDISObject = URLReference.intIDISObject AND ISObject.bitIsDeleted = 1)",
                new SqlParameter("@id", idISObject), new SqlParameter("@ref", idReference)))
            {
                while (await r.ReadAsync())
                {
                    // strFileList is ';'-separated; entries are trimmed and compared
                    // case-insensitively, so "a.pdf; B.PDF" matches "b.pdf".
                    foreach (string listed in Convert.ToString(r[0]).Split(';'))
                    {
                        if (string.Equals(listed.Trim(), fileName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// "downloadproductfiles": downloads the files that products link to (dbo.URLReference of
    /// type Link with an http(s) address, owned by a product; only the product of the IDProduct
    /// parameter when given) into the product's files folder (files/&lt;IDISObject&gt;), named by
    /// <see cref="FilenameComparer.CreateFilename"/> with the URL's extension, and turns the
    /// reference into a file reference listing the downloaded file (the address stays as its
    /// source). Runs only with Catalogue.DownloadProductFiles.Enabled; only hosts of
    /// Catalogue.DownloadProductFiles.Domains and extensions of .Exts (',' or ';' separated,
    /// empty = any) are downloaded. A file already present (FilenameComparer.CheckFile) is not
    /// downloaded again.
    /// </summary>
    public class DownloadProductFilesAction : AdminActionProcessor
    {
        public DownloadProductFilesAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "downloadproductfiles"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // When the comparer reports downloads as disabled, a plain Done result is returned
            // before anything is read.
            FilenameComparer comparer = new FilenameComparer();
            if (!comparer.DownloadProductFiles)
                return Done("Downloading product files is disabled (Catalogue.DownloadProductFiles.Enabled).");

            // Both lists are lower-cased with leading dots removed; an empty list places no
            // restriction.
            List<string> domains = split(comparer.DownloadProductFilesDomains);
            List<string> exts = split(comparer.DownloadProductFilesExts);
            int onlyProduct = parameters.GetInt("IDProduct", 0);

            DateTime started = DateTime.Now;
            // Item1 is the reference ID, Item2 the object ID (also the folder name), Item3 the
            // address and Item4 the product ID used for the catalog update.
            List<Tuple<int, int, string, int>> links = new List<Tuple<int, int, string, int>>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT URLReference.intIDURLReference, URLReference.intIDISObject, URLReference.strURLAddress, Product.intIDProduct FROM dbo.URLReference " +
                "INNER JOIN dbo.Product ON Product.intIDISObject = URLReference.intIDISObject " +
                "INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 " +
                "WHERE URLReference.intReferenceType = @link AND URLReference.bitProtected = 0 AND URLReference.strURLAddress IS NOT NULL" +
                (onlyProduct > 0 ? " AND Product.intIDProduct = @product" : string.Empty),
                new SqlParameter("@link", (object)(int)URLReference.EnumUrlReferenceType.Link),
                new SqlParameter("@product", onlyProduct)))
            {
                while (await r.ReadAsync())
                    links.Add(Tuple.Create(Convert.ToInt32(r[0]), Convert.ToInt32(r[1]), Convert.ToString(r[2]), Convert.ToInt32(r[3])));
            }

            Phase(abortable, "Download files");
            int downloaded = 0;
            int existing = 0;
            int skipped = 0;
            int failed = 0;
            int done = 0;
            List<int> changed = new List<int>();
            foreach (Tuple<int, int, string, int> link in links)
            {
                if (IsAborted(abortable))
                    return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };
                // Counted before the skip checks, so progress also covers skipped and failed
                // links.
                done++;
                Progress(abortable, done, links.Count);

                Uri uri;
                // Relative addresses and schemes other than http and https are skipped and stay
                // links.
                if (!Uri.TryCreate(link.Item3.Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    skipped++;
                    continue;
                }
                // AbsolutePath excludes the query string, so a path ending in "/B.PDF" followed by
                // a query gives "pdf"; a path without an extension gives an empty string.
                string ext = Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant();
                if ((domains.Count > 0 && !hostAllowed(uri.Host, domains)) || (exts.Count > 0 && !exts.Contains(ext)))
                {
                    skipped++;
                    continue;
                }

                // Folder of the object, not of the product: files/<IDISObject>.
                string folder = Path.Combine(FilesFolder, link.Item2.ToString());
                string name = comparer.CreateFilename(link.Item2.ToString(), uri.AbsoluteUri);
                string fileName;
                // When CheckFile finds the file, it supplies fileName, and the reference is
                // rewritten below without downloading.
                if (comparer.CheckFile(name, ext, folder, out fileName))
                {
                    existing++;
                }
                else
                {
                    try
                    {
                        using (HttpResponseMessage response = await Http.GetAsync(uri))
                        {
                            // A non-success status throws and lands in the catch, like a network
                            // error.
                            response.EnsureSuccessStatusCode();
                            byte[] data = await response.Content.ReadAsByteArrayAsync();
                            // The folder is created only after the body has arrived, so a failed
                            // download leaves no new empty folder.
                            Directory.CreateDirectory(folder);
                            // Without an extension the file is named without a trailing dot.
                            fileName = string.IsNullOrEmpty(ext) ? name : name + "." + ext;
                            File.WriteAllBytes(Path.Combine(folder, fileName), data);
                        }
                        downloaded++;
                        Write(logger, "downloadproductfiles: " + uri.AbsoluteUri + " -> " + fileName);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Write(logger, "downloadproductfiles: " + uri.AbsoluteUri + " failed: " + ex.Message);
                        // Skips the update, so a failed reference stays a link and its product is
                        // not added to changed.
                        continue;
                    }
                }
                await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                    "UPDATE dbo.URLReference SET strFileList = @file, intReferenceType = @type WHERE intIDURLReference = @id",
                    new SqlParameter("@file", fileName),
                    new SqlParameter("@type", (object)(int)URLReference.EnumUrlReferenceType.File),
                    new SqlParameter("@id", link.Item1));
                // A product with several links is added once for each rewritten link.
                changed.Add(link.Item4);
            }
            // Passes the collected product IDs, possibly with repeats, together with the start
            // time.
            await SetCatalogUpdatedAsync(changed, started);

            string message = string.Format("Product files: {0} links, {1} downloaded, {2} already present, {3} skipped, {4} failed.",
                links.Count, downloaded, existing, skipped, failed);
            Write(logger, message);
            InShopModuleActionProcessorResult result = Done(message);
            // Any single failure turns the result into a failure carrying the summary as its
            // error, although the successful downloads and updates stay in place.
            if (failed > 0)
            {
                result.Result = false;
                result.Error = message;
            }
            return result;
        }

        private static List<string> split(string text)
        {
            List<string> list = new List<string>();
            foreach (string part in (text ?? string.Empty).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Example: " .PDF; jpg,," yields "pdf" and "jpg".
                string value = part.Trim().TrimStart('.').ToLowerInvariant();
                if (value.Length > 0)
                    list.Add(value);
            }
            return list;
        }

        private static bool hostAllowed(string host, List<string> domains)
        {
            host = host.ToLowerInvariant();
            foreach (string domain in domains)
            {
                // "*.d" is treated as "d", and the host passes when it equals d or ends with ".d",
                // so "x.d" passes but "xd" does not.
                string d = domain.StartsWith("*.") ? domain.Substring(2) : domain;
                if (host == d || host.EndsWith("." + d))
                    return true;
            }
            return false;
        }
    }
}
