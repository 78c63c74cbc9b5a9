/*
 * Handles admin login from a posted form and sets the CSP nonce options for each content type. It
 * also keeps the stored external-resource usages of each template in step with the links parsed
 * from that template, in both synchronous and asynchronous forms. getPageUsageType sorts a
 * template path into a usage kind, and each update replaces only the stored rows of that path and
 * kind. The parent-resource helpers build a chain from a URL up to a path, then a domain, then a
 * wildcard domain. The file also has logging helpers for a file, the event log and the database,
 * and helpers that walk a control tree to its page, form or ShopManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Configuration;
using System.Net.Http;

using System.Xml.XPath;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Web.SessionState;

using Quaretix.InShop;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc.FileLog;
using Quaretix.InShop.Modules;
using Quaretix.InShop.PerformanceCountersProvider;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Návrhový vzor controller
    /// </summary>
    public partial class ShopManager : IDisposable, Quaretix.InShop.Modules.IBaseShopManager
    {
        /// <summary>
        /// Do admin login with given credentials
        /// </summary>
        /// <returns>True if administrator is logged in</returns>
        public bool DoAdminLogin()
        {
            bool result = false;
            Quaretix.InShop.Modules.InShopModuleParametersTable parameters = new Quaretix.InShop.Modules.InShopModuleParametersTable();

            // Reads the credentials straight from the current request's form, so it needs a live
            // HttpContext.Current.
            string username = HttpContext.Current.Request.Form["UserName"];
            string password = HttpContext.Current.Request.Form["Password"];
            // A missing or empty user name returns false at once, without calling any action or
            // writing to the session.
            if (!String.IsNullOrEmpty(username))
            {
                parameters.Add("username", username);
                parameters.Add("password", password);

                // The login action is tried first, and its success counts only if IsAdminLogged
                // then confirms an admin session; otherwise control falls through to the
                // fixed-credential check.
                InShopModuleActionProcessorResult actionResult = ProcessAction("DoLoginAsAdmin", parameters);

                if (actionResult.Result == true)
                {
                    if (IsAdminLogged() == true)
                    {
                        return true;
                    }
                }
                // v případě, že IN Authorize modul není přítomný nebo není přihlášen administrátor stará metoda s heslem

                bool adminAccess = (username == "<ADMIN_USERNAME>" && password == "<ADMIN_PASSWORD>");
                // The fallback outcome is written to the session whether true or false, so a
                // failed attempt overwrites an earlier true value under "stat-adminaccess".
                SaveDataToSession("stat-adminaccess", adminAccess);
                return adminAccess;
            }
            return false;
        }

        /// <summary>
        /// Builds a Skin for the active skin ID only to read its template set folder;
        /// getPageUsageType uses that folder to find the template copy of a layout page.
        /// </summary>
        private string getCurrentTemplateSetDirectory()
        {
            Quaretix.InShop.LayoutModule.Skin skin = new Quaretix.InShop.LayoutModule.Skin(this.BusinessCore, this.ActualSkinID);
            return skin.TemplateSet.Directory;
        }

        /// <summary>
        /// Define rules for running javascript on a page, based on content type
        /// </summary>
        /// <param name="contentType">Content type of page ('products', 'custompage', 'levels', ...)</param>
        /// <returns></returns>
        public CSPContentCheckOptions GetCSPContentCheckOptions(string contentType)
        {
            // The branches below only switch flags off or on, so any flag a branch does not touch
            // keeps the default that CSPContentCheckOptions gives it.
            CSPContentCheckOptions result = new CSPContentCheckOptions();

            // budeme ořezávat CSP rules na string pro konkrétní stránku podle jejího typu (base, products, levels, custompages)
            CSPContentCredibility contentCredibilitySettings = new CSPContentCredibility(this.BusinessCore);
            EnumContentCredibility credibility = EnumContentCredibility.Basic;
            // Matching ignores case, and a null contentType throws here. Any type not listed keeps
            // Basic, so for example "Products" reads ProductDescriptions while "other" falls into
            // the Basic branch.
            switch (contentType.ToLower())
            {
                case "products":
                    credibility = contentCredibilitySettings.ProductDescriptions;
                    break;
                case "levels":
                    credibility = contentCredibilitySettings.LevelDescriptions;
                    break;
                case "custompages":
                case "custompage":
                    credibility = contentCredibilitySettings.CustomPages;
                    break;
                case "templates":
                case "template":
                    credibility = contentCredibilitySettings.Templates;
                    break;
                case "usertexts":
                case "configtags":
                    credibility = contentCredibilitySettings.Configuration;
                    break;
            }
            // Basic credibility turns off all four nonce flags, so no script or inline style on
            // such a page gets a nonce.
            if (credibility == EnumContentCredibility.Basic)
            {
                // nepridáme ke scriptům a stylům nonce attributy, nepovolíme development rules
                result.AddNonceAttributeToExternalScripts = false;
                result.AddNonceAttributeToInlineScripts = false;
                result.AddNonceAttributeToLocalScripts = false;
                result.AddNonceAttributeToInlineStyles = false;
            }
            else if (credibility == EnumContentCredibility.NonceNoExternalScripts)
            {
                // nepŕidáme scriptům ze zdrojů které nejsou root nonce attributy, povolíme nonce, nepovolíme development
                result.AddNonceAttributeToExternalScripts = false;
                // Under NonceNoExternalScripts only local scripts get a nonce; external and inline
                // scripts get none, and inline styles keep their default.
                result.AddNonceAttributeToInlineScripts = false;
                result.AddNonceAttributeToLocalScripts = true;
            }
            else if (credibility == EnumContentCredibility.NonceWithExternalScripts)
            {
                // nepŕidáme scriptům ze zdrojů které nejsou root nonce attributy, povolíme nonce a dev rules
                result.AddNonceAttributeToExternalScripts = false;
            }
            else
            {
                // povolíme všechno
            }
            // NonceWithExternalScripts turns off only the external-script flag, and any other
            // credibility value leaves every default in place.
            return result;
        }

        /// <summary>
        /// Returns fresh default options on each call; no shop setting is read here.
        /// </summary>
        public AnalyzeExternalResourcesOptions GetAnalyzeExternalResourcesOptions()
        {
            return new AnalyzeExternalResourcesOptions();
        }

        /// <summary>
        /// Syncs the stored usages of one template with its parsed links. It loads the rows for
        /// this path and usage kind, adds or matches each link, removes the rows no link matched,
        /// and saves once. Failures are logged and reported through Result and Error instead of
        /// being thrown.
        /// </summary>
        public ExternalResourceUsagesUpdateResult UpdateExternalResourcesForTemplate(string templateVirtualPath, List<LinkedResource> externalResources, ExternalResourceCollection allExternalResources, IDirContentSecurityPolicy policy)
        {
            ExternalResourceUsagesUpdateResult result = new ExternalResourceUsagesUpdateResult();

            try
            {
                // Because the throw sits inside the try, a null collection reaches the caller as
                // Result false with the message, not as an exception.
                if (allExternalResources == null) throw new ArgumentNullException("allExternalResources");

                // Filtering by both PagePath and usage kind limits the compare-and-remove step
                // below to this template's rows of the same kind.
                ExternalResourceUsageCollection usages = new ExternalResourceUsageCollection(this.BusinessCore, "ExternalResourceUsagesForTemplate");
                usages.setFilterCondition("PagePath", templateVirtualPath);
                ExternalResource.EnumUsageType usageType = this.getPageUsageType(templateVirtualPath);
                usages.setFilterCondition("ResourceUsageType", usageType);

                bool isChange = false;
                // Starts as every stored row; each row a link matches is taken out, so whatever is
                // left after the loop has no matching link and is stale.
                BaseBusinessObjectList usagesToRemove = usages.GetItems();
                foreach (LinkedResource link in externalResources)
                {
                    // HTTP requests do not deal with URL parameters, so we'll remove them now to prevent trouble
                    string linkUrl = UrlPath.RemoveParameters(link.Url);
                    if (linkUrl.StartsWith("//"))
                        linkUrl = "http:" + linkUrl;
                    ExternalResource.EnumResourceType resourceType = link.ResourceType;

                    // kontrola na allowed domains nalezených v CSP a přidání do odpovídajícího CSP directive (nejde-li o style attributy)
                    string trustworthyDomain = string.Empty;
                    // With a null policy, or for a style-attribute directive, trustworthyDomain
                    // stays empty and none of the domain usages below are added.
                    if (policy != null && link.ResourceType != ExternalResource.EnumResourceType.StyleAttributeDirective)
                        trustworthyDomain = policy.GetTrustworthyDomain(linkUrl);

                    // The link itself is stored with url type NotEvaluated. A usage that comes
                    // back with IsInserted false is treated as already stored.
                    ExternalResourceUsage usage = usages.AddTemplateUsage(templateVirtualPath, linkUrl, link.SourceData, resourceType, ExternalResource.EnumUrlType.NotEvaluated, usageType, allExternalResources);
                    // Only rows that already existed are in usagesToRemove, so removing a matched
                    // one keeps it alive; a new row is never in that list.
                    if (!usage.IsInserted)
                        usagesToRemove.Remove(usage); // touhle cestou se daji do listu s výmazem pouze nalezené již existující
                    else
                    {
                        // Any new row marks the collection as changed and raises AddedCount by
                        // one.
                        isChange = true;
                        result.AddedCount++;

                        // pokud je nově nalezený Url prvek nedůvěryhodný, nastavíme odpovídající doménu (z CSP directives) jako důvěryhodnou
                        if (!string.IsNullOrEmpty(trustworthyDomain))
                        {
                            // The domain is marked Allowed only when its record is new too, so the
                            // allowance of a domain that already exists is never overwritten.
                            if (usage.ExternalResource.Domain != null && usage.ExternalResource.Domain.IsInserted)
                            {
                                usage.ExternalResource.Domain.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                    }

                    // přidání nadřazené domény (z CSP) do external resource + přidání usage
                    if (!string.IsNullOrEmpty(trustworthyDomain))
                    {
                        // The trusted domain gets the same "//" to "http:" rewrite as the link
                        // URL.
                        if (trustworthyDomain.StartsWith("//"))
                            trustworthyDomain = "http:" + trustworthyDomain;

                        ExternalResourceUsage addUsage = null;
                        // The trusted domain is stored as a Path usage for Style, Font and Image,
                        // skipping the link's own type. A Script link therefore adds up to three
                        // such rows, while an Image link adds only Style and Font.
                        if (resourceType != ExternalResource.EnumResourceType.Style)
                        {
                            addUsage = usages.AddTemplateUsage(templateVirtualPath, trustworthyDomain, ExternalResource.EnumResourceType.Style, ExternalResource.EnumUrlType.Path, usageType, allExternalResources);
                            // isChange stays true once any step has inserted a row.
                            isChange = isChange || addUsage.IsInserted;
                            if (addUsage.IsInserted)
                                result.AddedCount++;
                            else
                                usagesToRemove.Remove(addUsage);

                            // Only a newly created domain resource is set to Allowed; an existing
                            // one keeps its allowance.
                            if (addUsage.ExternalResource.IsInserted)
                            {
                                addUsage.ExternalResource.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                        // Same step for Font: count the row if new, keep it from removal if it
                        // already existed.
                        if (resourceType != ExternalResource.EnumResourceType.Font)
                        {
                            addUsage = usages.AddTemplateUsage(templateVirtualPath, trustworthyDomain, ExternalResource.EnumResourceType.Font, ExternalResource.EnumUrlType.Path, usageType, allExternalResources);
                            isChange = isChange || addUsage.IsInserted;
                            if (addUsage.IsInserted)
                                result.AddedCount++;
                            else
                                usagesToRemove.Remove(addUsage);

                            if (addUsage.ExternalResource.IsInserted)
                            {
                                addUsage.ExternalResource.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                        // Same step for Image, which is skipped when the link itself is an image.
                        if (resourceType != ExternalResource.EnumResourceType.Image)
                        {
                            addUsage = usages.AddTemplateUsage(templateVirtualPath, trustworthyDomain, ExternalResource.EnumResourceType.Image, ExternalResource.EnumUrlType.Path, usageType, allExternalResources);
                            isChange = isChange || addUsage.IsInserted;
                            if (addUsage.IsInserted)
                                result.AddedCount++;
                            else
                                usagesToRemove.Remove(addUsage);

                            if (addUsage.ExternalResource.IsInserted)
                            {
                                addUsage.ExternalResource.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                    }
                }

                // All stale rows go in one call, and RemovedCount goes up by one for the whole
                // batch, not once per row.
                if (usagesToRemove.Count > 0)
                {
                    usages.Remove(usagesToRemove);
                    isChange = true;
                    result.RemovedCount++;
                }

                // The save runs only when a row was added or removed, so an unchanged template
                // costs no write.
                if (isChange)
                    usages.SaveCollection();

                // Reports the collection's count after the adds and removals.
                result.NewCount = usages.Count;
                result.Result = true;
            }
            catch (Exception ex)
            {
                // Attaches the template path to the exception data before logging, so the log
                // entry shows which template failed.
                ex.Data.Add("VirtualPath", templateVirtualPath);
                LogError(ex, 10, 0, "UpdateExternalResourcesForTemplate");

                result.Result = false;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Sorts a path into a usage kind, ignoring case. "~/layout/templates/x/user/a.html" gives
        /// UserTemplate, "~/layout/templates/x/a.html" gives Template, and a path without
        /// "/layout/templates" gives FrontPage.
        /// </summary>
        private ExternalResource.EnumUsageType getPageUsageType(string templateVirtualPath)
        {
            ExternalResource.EnumUsageType result = ExternalResource.EnumUsageType.Template;
            if (templateVirtualPath.ToLower().Contains("/layout/templates/"))
            {
                result = ExternalResource.EnumUsageType.Template;
                // A "/user/" segment anywhere in a template path makes it a user template.
                if (templateVirtualPath.ToLower().Contains("/user/"))
                    result = ExternalResource.EnumUsageType.UserTemplate;
            }
            else if (templateVirtualPath.ToLower().Contains("/layout/pages/"))
            {
                // The index comes from the lowercased copy but is applied to the original, so the
                // relative part keeps its original letter case.
                int pagesFolderIdx = templateVirtualPath.ToLower().IndexOf("/layout/pages/");
                string pageRelativePath = templateVirtualPath.Substring(pagesFolderIdx + ("/layout/pages/".Length));
                string templateSetDirectory = getCurrentTemplateSetDirectory();
                // For "~/layout/pages/a.html" with template set "std", this builds
                // "~/layout/templates/std/a.html", the template copy of the same page.
                string templatePageVirtualPath = "~/layout/templates/" + templateSetDirectory + "/" + pageRelativePath;
                string templatePagePath = GetMapPathString(templatePageVirtualPath);

                // A layout page that has a template file of the same relative path counts as a
                // user template; otherwise it is a front page.
                if (File.Exists(templatePagePath))
                    result = ExternalResource.EnumUsageType.UserTemplate;
                else
                    result = ExternalResource.EnumUsageType.FrontPage;
            }
            else if (!templateVirtualPath.ToLower().Contains("/layout/templates"))
            {
                // A path that contains "/layout/templates" with no trailing slash matches none of
                // these tests and stays Template.
                result = ExternalResource.EnumUsageType.FrontPage;
            }

            return result;
        }

        /// <summary>
        /// Add/Update external resources (... img, script, style tags) for template with reference to external resource url
        /// pomocí tohoto se následně dynamicky generuje Content-Security-Policy head
        /// </summary>
        /// <param name="templateVirtualPath">Path to template on the disk</param>
        /// <param name="externalResources">List of external link items from parsed template</param>
        /// <param name="allExternalResources">Existing external resource list containing ONLY Url-based files (not data: or blob: etc.)</param>
        /// <param name="policy">Pokud se testuje povoleni externi stránky v CSP (použití analyzeru), očekáváme tu referenci (jinak null)</param>
        /// <returns></returns>
        public async Task<ExternalResourceUsagesUpdateResult> UpdateExternalResourcesForTemplateAsync(string templateVirtualPath, List<LinkedResource> externalResources, ExternalResourceCollection allExternalResources, IDirContentSecurityPolicy policy)
        {
            // Same steps as the synchronous version, but with awaited reads and adds,
            // SaveCollectionAsync(false), a count taken from the store, and errors logged through
            // LogErrorAsync with DBEngine.
            ExternalResourceUsagesUpdateResult result = new ExternalResourceUsagesUpdateResult();

            try
            {
                if (allExternalResources == null) throw new ArgumentNullException("allExternalResources");

                ExternalResourceUsageCollection usages = new ExternalResourceUsageCollection(this.BusinessCore, "ExternalResourceUsagesForTemplate");
                usages.setFilterCondition("PagePath", templateVirtualPath);
                ExternalResource.EnumUsageType usageType = this.getPageUsageType(templateVirtualPath);
                usages.setFilterCondition("ResourceUsageType", usageType);

                bool isChange = false;
                // Loads the stored rows for this path and kind; as in the synchronous version,
                // matched rows are taken out and the rest are deleted.
                var usagesToRemove = await usages.GetItemsAsync();
                foreach (LinkedResource link in externalResources)
                {
                    // HTTP requests do not deal with URL parameters, so we'll remove them now to prevent trouble
                    string linkUrl = UrlPath.RemoveParameters(link.Url);
                    if (linkUrl.StartsWith("//"))
                        linkUrl = "http:" + linkUrl;
                    ExternalResource.EnumResourceType resourceType = link.ResourceType;

                    // kontrola na allowed domains nalezených v CSP a přidání do odpovídajícího CSP directive (nejde-li o style attributy, které tohle nepodporujou)
                    string trustworthyDomain = string.Empty;
                    if (policy != null && link.ResourceType != ExternalResource.EnumResourceType.StyleAttributeDirective)
                        trustworthyDomain = policy.GetTrustworthyDomain(linkUrl);

                    // Each awaited add finishes before the next starts, so links are processed in
                    // order on one collection.
                    ExternalResourceUsage usage = await usages.AddTemplateUsageAsync(templateVirtualPath, linkUrl, link.SourceData, resourceType, ExternalResource.EnumUrlType.NotEvaluated, usageType, allExternalResources);
                    if (!usage.IsInserted)
                        usagesToRemove.Remove(usage); // touhle cestou se daji do listu s výmazem pouze nalezené již existující
                    else
                    {
                        isChange = true;
                        result.AddedCount++;

                        // pokud je nově nalezený Url prvek nedůvěryhodný, nastavíme odpovídající doménu (z CSP directives) jako důvěryhodnou
                        if (!string.IsNullOrEmpty(trustworthyDomain))
                        {
                            if (usage.ExternalResource.Domain != null && usage.ExternalResource.Domain.IsInserted)
                            {
                                usage.ExternalResource.Domain.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                    }

                    // přidání nadřazené domény (z CSP) do external resource + přidání usage
                    if (!string.IsNullOrEmpty(trustworthyDomain))
                    {
                        if (trustworthyDomain.StartsWith("//"))
                            trustworthyDomain = "http:" + trustworthyDomain;

                        ExternalResourceUsage addUsage = null;
                        if (resourceType != ExternalResource.EnumResourceType.Style)
                        {
                            addUsage = await usages.AddTemplateUsageAsync(templateVirtualPath, trustworthyDomain, ExternalResource.EnumResourceType.Style, ExternalResource.EnumUrlType.Path, usageType, allExternalResources);
                            isChange = isChange || addUsage.IsInserted;
                            if (addUsage.IsInserted)
                                result.AddedCount+=1;
                            else
                                usagesToRemove.Remove(addUsage);

                            if (addUsage.ExternalResource.IsInserted)
                            {
                                addUsage.ExternalResource.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                        if (resourceType != ExternalResource.EnumResourceType.Font)
                        {
                            addUsage = await usages.AddTemplateUsageAsync(templateVirtualPath, trustworthyDomain, ExternalResource.EnumResourceType.Font, ExternalResource.EnumUrlType.Path, usageType, allExternalResources);
                            isChange = isChange || addUsage.IsInserted;
                            if (addUsage.IsInserted)
                                result.AddedCount += 1;
                            else
                                usagesToRemove.Remove(addUsage);

                            if (addUsage.ExternalResource.IsInserted)
                            {
                                addUsage.ExternalResource.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                        if (resourceType != ExternalResource.EnumResourceType.Image)
                        {
                            addUsage = await usages.AddTemplateUsageAsync(templateVirtualPath, trustworthyDomain, ExternalResource.EnumResourceType.Image, ExternalResource.EnumUrlType.Path, usageType, allExternalResources);
                            isChange = isChange || addUsage.IsInserted;
                            if (addUsage.IsInserted)
                                result.AddedCount += 1;
                            else
                                usagesToRemove.Remove(addUsage);

                            if (addUsage.ExternalResource.IsInserted)
                            {
                                addUsage.ExternalResource.Allowance = ExternalResource.EnumAllowance.Allowed;
                            }
                        }
                        addUsage = null;
                    }
                }

                if (usagesToRemove.Count > 0)
                {
                    usages.Remove(usagesToRemove);
                    isChange = true;
                    result.RemovedCount++;
                }

                // Saving only after a change keeps an unchanged template from causing a write.
                if (isChange)
                    await usages.SaveCollectionAsync(false);
                // NewCount comes from an awaited count query, not from the in-memory Count used by
                // the synchronous version.
                int newCount = await usages.GetCountAsync();
                result.NewCount = newCount;
                result.Result = true;
            }
            catch (Exception ex)
            {
                ex.Data.Add("VirtualPath", templateVirtualPath);
                // Logs through the asynchronous path with this instance's DBEngine; the result
                // still comes back with Result false.
                await LogErrorAsync(this.DBEngine, ex, 10, 0, "UpdateExternalResourcesForTemplateAsync");

                result.Result = false;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Finds or creates the parent of a resource one level up, recursing while new parents are
        /// created. The chain runs Url to Path, Path to Domain, and Domain to a wildcard domain,
        /// which ends it. Each parent keeps the child's resource type.
        /// </summary>
        private ExternalResource getParentResource(
            string fullUrl,
            ExternalResourceCollection allResources,
            ExternalResource.EnumResourceType resourceType,
            ExternalResource.EnumUrlType urlType)
        {
            // Needs an absolute URL; new Uri throws on a relative or malformed string.
            Uri uri = new Uri(fullUrl);

            string parentUrl = string.Empty;
            ExternalResource.EnumUrlType parentUrlType = urlType;
            bool createParent = true;
            // Any urlType other than Url, Path or Domain leaves parentUrl empty, and the method
            // returns null.
            switch (urlType)
            {
                case ExternalResource.EnumUrlType.Url:
                    parentUrl = uri.Scheme + "://" + uri.Host + UrlPath.GetParentPath(uri.AbsolutePath);
                    if (!parentUrl.EndsWith("/"))
                        parentUrl += "/";
                    // The parent path gets a trailing slash when it lacks one, so its stored form
                    // always ends in "/".
                    parentUrlType = ExternalResource.EnumUrlType.Path;
                    break;
                case ExternalResource.EnumUrlType.Path:
                    parentUrl = uri.Scheme + "://" + uri.Host;
                    parentUrlType = ExternalResource.EnumUrlType.Domain;
                    break;
                case ExternalResource.EnumUrlType.Domain:
                    // do levelu domény pustíme buď 3-levelovou doménu (u domén platformy) nebo 2-levelovou doménu
                    string baseDomain = Get2ndLevelDomain(uri.Host);
                    // For the two listed platform base domains, the wildcard keeps three labels
                    // instead of two, so separate shop subdomains under them do not share one
                    // wildcard.
                    if (baseDomain == "shophost.example" || baseDomain == "shophost-sk.example")
                        baseDomain = Get3rdLevelDomain(uri.Host);
                    parentUrl = uri.Scheme + "://*." + baseDomain;
                    // The wildcard is the top of the chain, so no further parent is looked up for
                    // it.
                    createParent = false;
                    break;
            }

            // Returns null before any lookup when the switch produced no parent URL.
            if (string.IsNullOrEmpty(parentUrl))
                return null;

            // Looks for an existing parent by URL, type and url type. Only when none is found is a
            // new one created and added to allResources, so later calls reuse it.
            ExternalResource result = allResources.FindItem(parentUrl, resourceType, parentUrlType);

            if (result == null)
            {
                result = new ExternalResource(this.BusinessCore, parentUrl, resourceType, parentUrlType, true);
                allResources.Add(result);

                // Recursion runs only for parents created in this call; a parent that already
                // exists is assumed to have its own chain.
                if (createParent)
                    result.ParentResource = getParentResource(parentUrl, allResources, resourceType, parentUrlType);
            }

            return result;
        }

        /// <summary>
        /// Keeps the last two labels, so "a.b.site.org" becomes "site.org". A name with two labels
        /// or fewer, such as "localhost", comes back unchanged.
        /// </summary>
        private static string Get2ndLevelDomain(string domain)
        {
            string[] domainParts = domain.Split('.');
            int n = domainParts.Length;

            if (domainParts.Length > 2)
                return string.Format("{0}.{1}", domainParts[n-2], domainParts[n-1]);

            return domain;
        }
        /// <summary>
        /// Keeps the last three labels, so "a.b.c.d" becomes "b.c.d". A name with three labels or
        /// fewer comes back unchanged.
        /// </summary>
        private static string Get3rdLevelDomain(string domain)
        {
            string[] domainParts = domain.Split('.');
            int n = domainParts.Length;

            if (domainParts.Length > 3)
                return string.Format("{0}.{1}.{2}", domainParts[n - 3], domainParts[n - 2], domainParts[n - 1]);

            return domain;
        }

        /// <summary>
        /// Mirrors getParentResource, but awaits the lookup and the recursion and takes
        /// BusinessCore from infrastructure.
        /// </summary>
        private async Task<ExternalResource> getParentResourceAsync(
            string fullUrl,
            ExternalResourceCollection allResources,
            ExternalResource.EnumResourceType resourceType,
            ExternalResource.EnumUrlType urlType)
        {
            Uri uri = new Uri(fullUrl);

            string parentUrl = string.Empty;
            ExternalResource.EnumUrlType parentUrlType = urlType;
            bool createParent = true;
            switch (urlType)
            {
                case ExternalResource.EnumUrlType.Url:
                    parentUrl = uri.Scheme + "://" + uri.Host + UrlPath.GetParentPath(uri.AbsolutePath);
                    if (!parentUrl.EndsWith("/"))
                        parentUrl += "/";
                    parentUrlType = ExternalResource.EnumUrlType.Path;
                    break;
                case ExternalResource.EnumUrlType.Path:
                    parentUrl = uri.Scheme + "://" + uri.Host;
                    parentUrlType = ExternalResource.EnumUrlType.Domain;
                    break;
                case ExternalResource.EnumUrlType.Domain:
                    // do levelu domény pustíme buď 3-levelovou doménu (u domén platformy) nebo 2-levelovou doménu
                    string baseDomain = Get2ndLevelDomain(uri.Host);
                    if (baseDomain == "shophost.example" || baseDomain == "shophost-sk.example")
                        baseDomain = Get3rdLevelDomain(uri.Host);
                    parentUrl = uri.Scheme + "://*." + baseDomain;
                    createParent = false;
                    break;
            }

            if (string.IsNullOrEmpty(parentUrl))
                return null;

            // Awaited lookup; a hit stops the recursion just as in the synchronous version.
            ExternalResource result = await allResources.FindItemAsync(parentUrl, resourceType, parentUrlType);

            if (result == null)
            {
                // The new parent is added to allResources before recursing, so a later lookup in
                // the same pass finds it.
                result = new ExternalResource(this.infrastructure.BusinessCore, parentUrl, resourceType, parentUrlType, true);
                allResources.Add(result);

                if (createParent)
                    result.ParentResource = await getParentResourceAsync(parentUrl, allResources, resourceType, parentUrlType);
            }

            return result;
        }

        /// <summary>
        /// Maps a link type name to a resource type, ignoring case; a null name throws
        /// NullReferenceException at ToLower.
        /// </summary>
        public static ExternalResource.EnumResourceType getExternalResourceType(string linkType)
        {
            switch (linkType.ToLower())
            {
                case "style":
                case "stylesheet":
                    return ExternalResource.EnumResourceType.Style;
                case "style-attr":
                    return ExternalResource.EnumResourceType.StyleAttributeDirective;
                case "font":
                    return ExternalResource.EnumResourceType.Font;
                case "script":
                    return ExternalResource.EnumResourceType.Script;
                case "video":
                    return ExternalResource.EnumResourceType.Video;
                case "iframe":
                    return ExternalResource.EnumResourceType.Frame;
                case "img":
                case "picture": // poslat dál jako img (parent zůstane na url)
                    return ExternalResource.EnumResourceType.Image;
            }
            // Any name not listed, for example "audio", throws ArgumentException instead of
            // falling back to a default type.
            throw new ArgumentException("Neznama hodnota linkType: " + linkType);
        }

        /// <summary>
        /// Z vložených templatu odstraní uloženy-pres-compiler external resource usages, které se na zadaném listu nenachází jako klíče,
        /// tedy bylo vyřazeno a neplatné.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public int RemoveUnnecessaryExternalResourcesForTemplates(HashSet<string> allPrecompiledTemplates)
        {
            // A null set is rejected up front, because otherwise every row would be checked
            // against nothing.
            if (allPrecompiledTemplates == null)
                throw new ArgumentNullException("allPrecompiledTemplates");
            // Loads the template and user-template usages of every template; front-page rows are
            // never touched here.
            ExternalResourceUsageCollection usages = new ExternalResourceUsageCollection(this.BusinessCore, "ALLTemplatesUsages");
            usages.setFilterConditionIn("ResourceUsageType", new Enum[] { ExternalResource.EnumUsageType.UserTemplate, ExternalResource.EnumUsageType.Template });
            int count = usages.Count;
            int toRemove = 0;
            // Walks from the end, so marking rows deleted does not shift the indexes still to be
            // visited.
            for (int i = count - 1; i >= 0; i--)
            {
                // všechny záznamy s neexistujícím templatem vymažeme, protože nemají referenci na žádný aktuální template
                ExternalResourceUsage usage = usages[i];
                // Matching uses the lowercased path, so the set must hold lowercased paths; a
                // mixed-case entry never matches and its rows are deleted.
                if (!allPrecompiledTemplates.Contains(usage.Path.ToLower()))
                {
                    usage.SignedAsDeleted(true);
                    // Each deletion is saved at once, one write per row, instead of in a batch.
                    usage.Save(); // uložení delete usage
                    toRemove++;
                }
            }
            // Returns how many rows were marked deleted, which is 0 when every path was found.
            return toRemove;
        }

        /// <summary>
        /// Appends value.ToString() plus a newline to Logs\logfile.log under the application path,
        /// creating the shared writer on first use. Any exception, including one from a null value,
        /// is swallowed, so logging never reaches the caller.
        /// </summary>
        public void LogToFile(object value)
        {
            try
            {
                // The writer is created once per instance and reused by later calls.
                if (_fileLog == null)
                {
                    string file = Path.Combine(ShopManager.getPhysicalApplicationPath(), "Logs\\logfile.log");
                    _fileLog = new Quaretix.InShop.Misc.FileLog.FileLog(file, 5000, Quaretix.InShop.Misc.FileLog.LoggingPriority.All, Quaretix.InShop.Misc.FileLog.FileLog.DEF_MAX_LOG_SIZE);
                }
                string message = value.ToString() + "\n";

                // The lock serializes writes to the shared writer across threads.
                lock (LogFileLock)
                {
                    _fileLog.Write(message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a new writer for Logs\Errors.log on each call and disposes it through using, so
        /// every entry is written out before the method returns; all exceptions are swallowed.
        /// </summary>
        public static void LogErrorToFileNow(object value)
        {
            try
            {
                string file = Path.Combine(ShopManager.getPhysicalApplicationPath(), "Logs\\Errors.log");

                // The using block disposes the writer even when Write throws.
                using(Quaretix.InShop.Misc.FileLog.FileLog fileLog = new Quaretix.InShop.Misc.FileLog.FileLog(file, 5000, Quaretix.InShop.Misc.FileLog.LoggingPriority.All, Quaretix.InShop.Misc.FileLog.FileLog.DEF_MAX_LOG_SIZE))
                {
                    string message = value.ToString() + "\n";

                    fileLog.Write(message);
                }
            }
            catch (Exception)
            {
            }
        }

        // Helper statická funkce pro usnadnění přístupu k ShopManager instanci z UI objektů (dosažitelných rekurzivně přes Parent property na control)
        public static ShopManager GetShopManagerForControl(Control control)
        {
            // Same lookup with no fallback instance.
            return GetShopManagerForControl(control, null);
        }

        // Helper statická funkce pro usnadnění přístupu k ShopManager instanci z UI objektů (dosažitelných rekurzivně přes Parent property na control)
        public static ShopManager GetShopManagerForControl(Control control, Quaretix.InShop.Modules.IBaseShopManager defValue)
        {
            // Tries three sources in order: the current HTTP handler, then the ShopBasePage that
            // holds the control, then defValue. If none works, a new ShopManager named after the
            // control's type is created.
            ShopManager sm = null;

            sm = ShopManager.GetFromCurrentHttpHandler();

            // dostaneme se přes Config tag control a Parent page na ShopManager (pokud tu ještě není, je to první přístup z UI a ShopManager musi být inicializován)
            if (sm == null)
            {
                // Reached only when the handler gave no instance; the page's ShopManager is used
                // when the control sits on a ShopBasePage.
                ShopBasePage page = FindParentPage(control) as ShopBasePage;
                if (page != null)
                    sm = page.ShopManager;
            }

            // pokud ani potom není sm k dispozici, je to špatně a nejspíš pojedeme se samostatným ShopManagerem
            if (sm == null || sm.IsDisposed)
            {
                // defValue is used only when it is a ShopManager; any other IBaseShopManager is
                // ignored and a new instance is created.
                if (defValue != null && defValue is ShopManager)
                    return defValue as ShopManager;

                // A null control throws here when no instance was found earlier.
                string objName = control.GetType().Name;
                sm = new ShopManager("GetShopManagerForControl:" + objName);
            }

            return sm;
        }

        /// <summary>
        /// Returns the nearest Page among the ancestors, not the control itself, or null when the
        /// chain ends without one.
        /// </summary>
        public static Page FindParentPage(Control control)
        {
            Control curObj = control;
            // A null control throws on its first Parent access.
            while (curObj.Parent != null)
            {
                if (curObj.Parent is Page)
                    return curObj.Parent as Page;
                curObj = curObj.Parent;    // Trošku divné, ale takto nevyhazuje chyby a funguje úplně stejně
            }
            return null;
        }

        /// <summary>
        /// Returns the nearest HtmlContainerControl ancestor whose runtime type name is exactly
        /// "Form", or null.
        /// </summary>
        public static System.Web.UI.HtmlControls.HtmlContainerControl FindParentForm(Control control)
        {
            Control curObj = control;
            while (curObj.Parent != null)
            {
                if (curObj.Parent is System.Web.UI.HtmlControls.HtmlContainerControl)
                {
                    // A type match alone is not enough; the type name must also be "Form",
                    // compared with case.
                    if (curObj.Parent.GetType().Name == "Form")
                        return curObj.Parent as System.Web.UI.HtmlControls.HtmlContainerControl;
                }
                curObj = curObj.Parent;    // Trošku divné, ale takto nevyhazuje chyby a funguje úplně stejně
            }
            return null;
        }

        /// <summary>
        /// Writes the exception detail to the "inShopLogWriter" event log, tagged with the current
        /// request's host as the source. Every failure is swallowed, including a missing
        /// HttpContext or no right to create a source.
        /// </summary>
        public void LogToEventLog(Exception ex)
        {
            try
            {
                EventLog eventLog1 = new EventLog("inShopLogWriter");

                Uri curUri = HttpContext.Current.Request.Url;

                // Each host gets its own event source, so entries can be told apart by shop
                // domain.
                eventLog1.Source = curUri.Host;

                // The source is registered on first use.
                if (!EventLog.SourceExists(eventLog1.Source))
                    EventLog.CreateEventSource(eventLog1.Source, "inShopLogWriter");

                string logMessageBase = "Error in: " + curUri.ToString();

                // The entry is the request URL followed by GetDetailException's text, and it is
                // logged as an error.
                eventLog1.WriteEntry(logMessageBase + GetDetailException(ex), EventLogEntryType.Error);
                eventLog1 = null;
            }
            catch { }
        }

        /// <summary>
        /// Writes a message and detail text to the events log through logObject, subject to
        /// _LogLimiter. A null object writes nothing, and any failure is swallowed.
        /// </summary>
        public void LogToDB(object obj)
        {
            if (obj == null) return;

            string message = string.Empty;
            string info = string.Empty;

            try
            {
                // Exceptions and Error objects give both a message and detail text; any other
                // object gives only its ToString, with empty detail.
                if (obj is Exception)
                {
                    message = (obj as Exception).Message;
                    info = GetDetailException(obj as Exception);
                }
                else if (obj is Quaretix.InShop.Modules.Error)
                {
                    message = (obj as Quaretix.InShop.Modules.Error).LastException.Message;
                    info = GetDetailError(obj as Quaretix.InShop.Modules.Error);
                }
                else
                {
                    message = obj.ToString();
                }

                // _LogLimiter decides per message whether to write at all; when it refuses,
                // nothing is logged.
                if (_LogLimiter.CanWrite(message))
                {
                    if (_LogLimiter.IsLimited)
                    {
                        // While limited, the detail is cut to its first 1000 characters and the
                        // message gets a "[LIMITED]" prefix.
                        if (!String.IsNullOrEmpty(info) && info.Length > 1000) info = info.Substring(0, 1000);
                        message = "[LIMITED] " + message;
                    }

                    int idProfile = 0;
                    int idAccount = 0;
                    // The profile and account IDs stay 0 when the business core, active profile or
                    // user session is missing.
                    if (this.businessCore != null && businessCore.ActiveProfile != null) idProfile = this.businessCore.ActiveProfile.PrimaryKey;

                    if (this.businessCore != null && this.businessCore.UserSession != null) idAccount = this.businessCore.UserSession.IDAccount;

                    Quaretix.InShop.Misc.Logging.MessageLogRequest logRequest = new Quaretix.InShop.Misc.Logging.MessageLogRequest(Quaretix.InShop.Misc.Logging.LogFileIdentifier.EventsLogFile, 1, idProfile, idAccount, message, info);

                    // The request goes to logObject, which handles the actual write.
                    this.logObject.WriteMessage(logRequest);
                }
            }
            catch { }
        }
    }
}
