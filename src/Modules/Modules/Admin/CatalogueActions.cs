/*
 * Holds two catalogue maintenance actions that work directly on the database through
 * Core.DBEngineMod. PrecalcCombinedPropertiesAction reads the rows to refresh, builds one counting
 * query per row from its key, and writes the count back with the row marked valid.
 * DoGroupingAction reads the visible products and derives a group key from each product's
 * manufacturer and code prefix. It matches these keys against the sets recorded in
 * dbo.AutoGroupingBase, moves products between product bases, and finally reports the changed
 * products as catalogue updates. Both actions check for an abort between units of work and report
 * progress through the base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "precalccombinedproperties": computes the product counts of the outdated rows of
    /// dbo.CombinedPropertyPrecalc (bitValid = 0, marked by INITCOMBINEDPROPERTIES; all rows with
    /// the parameter All). A key is "IDProperty:value" pairs separated by '|'; the count is the
    /// number of visible products of the level that have every one of the values.
    /// </summary>
    public class PrecalcCombinedPropertiesAction : AdminActionProcessor
    {
        public PrecalcCombinedPropertiesAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "precalccombinedproperties"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Without All, only rows with bitValid = 0 are read; with All the WHERE clause is
            // dropped and every row is recomputed.
            bool all = parameters.GetBool("All", false);
            List<Tuple<int, int, string>> rows = new List<Tuple<int, int, string>>();
            // All rows are read into a list first, so the reader is closed before the per-row
            // queries run.
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT intIDRow, intIDLevel, strCombinedPropertyKey FROM dbo.CombinedPropertyPrecalc" + (all ? string.Empty : " WHERE bitValid = @valid"),
                new SqlParameter("@valid", false)))
            {
                while (await r.ReadAsync())
                    rows.Add(Tuple.Create(Convert.ToInt32(r[0]), Convert.ToInt32(r[1]), Convert.ToString(r[2])));
            }

            Phase(abortable, "Combined properties");
            int done = 0;
            foreach (Tuple<int, int, string> row in rows)
            {
                // An abort returns at once. Rows already processed keep their new counts with
                // bitValid = 1, and the rest stay as they were.
                if (IsAborted(abortable))
                    return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };

                List<SqlParameter> pars = new List<SqlParameter>();
                pars.Add(new SqlParameter("@level", row.Item2));
                // A product counts as visible when it is not forbidden and its ISObject is neither
                // deleted nor a draft. DISTINCT stops a product that is listed more than once in
                // the level from being counted twice.
                StringBuilder sql = new StringBuilder(
                    "SELECT COUNT(DISTINCT Product.intIDProduct) FROM dbo.Inlevels " +
                    "INNER JOIN dbo.Product ON Product.intIDProduct = Inlevels.intIDProduct AND Product.bitForbidden = 0 " +
                    "INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0 " +
                    "WHERE Inlevels.intIDLevel = @level");
                int i = 0;
                // Each pair adds one EXISTS with numbered parameters, all joined by AND. For
                // example, the key "12:red|15:XL" gives @p0 = 12, @v0 = "red", @p1 = 15 and @v1 =
                // "XL", so only products with text value red for property 12 and XL for property
                // 15 are counted. A null or empty key adds no condition, so the count covers every
                // visible product of the level.
                foreach (string pair in (row.Item3 ?? string.Empty).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = pair.IndexOf(':');
                    int idProperty;
                    // The split is at the first colon, so a value may itself contain colons. A
                    // pair with no colon, a leading colon or a non-numeric ID adds no condition.
                    // Because i advances only for pairs that are used, the parameter numbers stay
                    // consecutive.
                    if (colon <= 0 || !int.TryParse(pair.Substring(0, colon), out idProperty))
                        continue;
                    sql.AppendFormat(" AND EXISTS (SELECT 1 FROM dbo.ProductPropertyValue WHERE ProductPropertyValue.intIDProduct = Product.intIDProduct AND ProductPropertyValue.intIDProperty = @p{0} AND ProductPropertyValue.strTextValue = @v{0})", i);
                    pars.Add(new SqlParameter("@p" + i, idProperty));
                    pars.Add(new SqlParameter("@v" + i, pair.Substring(colon + 1)));
                    i++;
                }
                // COUNT without GROUP BY always returns one row, so the scalar converts to an int.
                int count = Convert.ToInt32(await Core.DBEngineMod.ExecuteScalarAsync(CommandType.Text, sql.ToString(), pars.ToArray()));
                // The row is marked valid and stamped with the time, so later runs without All
                // skip it until it is marked outdated again.
                await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                    "UPDATE dbo.CombinedPropertyPrecalc SET intProductCount = @count, bitValid = @valid, datPrecalculatedOn = @now WHERE intIDRow = @id",
                    new SqlParameter("@count", count),
                    new SqlParameter("@valid", true),
                    new SqlParameter("@now", DateTime.Now),
                    new SqlParameter("@id", row.Item1));
                done++;
                Progress(abortable, done, rows.Count);
            }
            string message = string.Format("{0} combined property counts precalculated.", done);
            Write(logger, message);
            return Done(message);
        }
    }

    /// <summary>
    /// "DoGrouping": automatic grouping of products into variant sets. Visible products of one
    /// manufacturer whose codes share the part before the last separator (web.config
    /// "AutoGrouping.CodeSeparator", "-" when not set; "PH-100", "PH-200") form one set
    /// (dbo.ProductBase of type 2); the sets made here are kept in dbo.AutoGroupingBase by their
    /// key, and a product that falls out of its set gets a base of its own again. Changed
    /// products are marked as changed by the AUTOGROUPING nest. Does nothing while
    /// AutoGrouping.Enabled is off, unless the parameter Force is set.
    /// </summary>
    public class DoGroupingAction : AdminActionProcessor
    {
        /// <summary>
        /// Text ID looked up in dbo.Nest; the resulting ID is written as intChangedByNest on the
        /// ISObject rows this action changes.
        /// </summary>
        public const string NestTextID = "AUTOGROUPING";

        public DoGroupingAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "DoGrouping"; }
        }

        /// <summary>
        /// One product as read from the database. setBase updates IDProductBase in memory so that
        /// later steps see the new base. Key stays null when the product cannot be grouped.
        /// </summary>
        private class Item
        {
            public int IDProduct;
            public int IDISObject;
            public int IDProductBase;
            public int BaseType;
            public string Key;
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Force lets the grouping run while the setting is off.
            if (!Core.AutoGroupingEnabled && !parameters.GetBool("Force", false))
                return Done("Automatic grouping is disabled (AutoGrouping.Enabled).");

            // An empty setting also falls back to "-".
            string separator = Setting("AutoGrouping.CodeSeparator", "-");
            if (string.IsNullOrEmpty(separator))
                separator = "-";

            Phase(abortable, "Read products");
            List<Item> items = new List<Item>();
            // Only products whose ISObject is neither deleted nor a draft are read; every other
            // product keeps whatever base it has.
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT Product.intIDProduct, Product.intIDISObject, Product.intIDProductBase, Product.intIDManufacturer, Product.strCode, ProductBase.Type " +
                "FROM dbo.Product INNER JOIN dbo.ISObject ON ISObject.intIDISObject = Product.intIDISObject AND ISObject.bitIsDeleted = 0 AND ISObject.bitIsDraft = 0 " +
                "INNER JOIN dbo.ProductBase ON ProductBase.intIDProductBase = Product.intIDProductBase"))
            {
                while (await r.ReadAsync())
                {
                    // components (type 3) are never grouped
                    if (Convert.ToInt32(r[5]) == 3)
                        continue;
                    Item item = new Item();
                    item.IDProduct = Convert.ToInt32(r[0]);
                    item.IDISObject = Convert.ToInt32(r[1]);
                    item.IDProductBase = Convert.ToInt32(r[2]);
                    item.BaseType = Convert.ToInt32(r[5]);
                    // Example of a key: manufacturer 7 with the codes "ph-100" and "PH-200" gives
                    // "7|PH" for both, because the prefix before the last separator is
                    // upper-cased. The code "A-B-1" gives the prefix "A-B". A code with no
                    // separator or one that starts with it (cut = 0) gets no key, and neither does
                    // a product with no manufacturer.
                    string code = r.IsDBNull(4) ? string.Empty : Convert.ToString(r[4]).Trim();
                    int cut = code.LastIndexOf(separator, StringComparison.Ordinal);
                    if (cut > 0 && !r.IsDBNull(3))
                        item.Key = Convert.ToString(r[3]) + "|" + code.Substring(0, cut).ToUpperInvariant();
                    items.Add(item);
                }
            }

            // Maps group keys to the bases this action created earlier. autoBaseIDs holds the same
            // bases by ID, which tells them apart from variant sets made by hand.
            Dictionary<string, int> autoBases = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> autoBaseIDs = new HashSet<int>();
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text, "SELECT intIDProductBase, strGroupKey FROM dbo.AutoGroupingBase"))
            {
                while (await r.ReadAsync())
                {
                    autoBases[Convert.ToString(r[1])] = Convert.ToInt32(r[0]);
                    autoBaseIDs.Add(Convert.ToInt32(r[0]));
                }
            }

            Dictionary<string, List<Item>> groups = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
            foreach (Item item in items)
            {
                // variant sets made by hand stay as they are
                if (item.Key == null || (item.BaseType == 2 && !autoBaseIDs.Contains(item.IDProductBase)))
                    continue;
                List<Item> group;
                if (!groups.TryGetValue(item.Key, out group))
                    groups[item.Key] = group = new List<Item>();
                group.Add(item);
            }

            // Taken before any change, so the time passed to SetCatalogUpdatedAsync is earlier
            // than every change made in this run.
            DateTime started = DateTime.Now;
            // Returns 0 when the nest row is missing; setBase then writes NULL for it.
            int nest = await getNestID();
            List<int> changed = new List<int>();
            int sets = 0;
            Phase(abortable, "Group products");
            // IDs of products placed in a set of two or more; the clean-up loop below uses them.
            HashSet<int> grouped = new HashSet<int>();
            foreach (KeyValuePair<string, List<Item>> group in groups)
            {
                if (IsAborted(abortable))
                    return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };
                // A key held by only one product forms no set. That product is not added to
                // grouped, so if it sat on a base made here, the loop below gives it a base of its
                // own.
                if (group.Value.Count < 2)
                    continue;
                int idBase;
                // An existing base for the key is reused, so a rerun changes only products whose
                // base differs. A new key gets a fresh type-2 base, which is recorded in
                // dbo.AutoGroupingBase and in both lookups.
                if (!autoBases.TryGetValue(group.Key, out idBase))
                {
                    idBase = await newBase(2);
                    await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                        "INSERT INTO dbo.AutoGroupingBase (intIDProductBase, strGroupKey, datCreatedOn) VALUES (@base, @key, @now)",
                        new SqlParameter("@base", idBase), new SqlParameter("@key", group.Key), new SqlParameter("@now", DateTime.Now));
                    autoBases[group.Key] = idBase;
                    autoBaseIDs.Add(idBase);
                }
                sets++;
                foreach (Item item in group.Value)
                {
                    grouped.Add(item.IDProduct);
                    // Only products that are not already on the set's base are written and counted
                    // as changed.
                    if (item.IDProductBase != idBase)
                    {
                        await setBase(item, idBase, nest);
                        changed.Add(item.IDProduct);
                    }
                }
            }

            // products left in a set made here that no longer belong to it
            foreach (Item item in items)
            {
                // This also catches products whose key changed or disappeared, or that were left
                // out of grouping, as long as their current base was made here. Each one gets a
                // new type-1 base of its own. Grouped products are skipped, so no product is added
                // to changed twice.
                if (!grouped.Contains(item.IDProduct) && autoBaseIDs.Contains(item.IDProductBase))
                {
                    await setBase(item, await newBase(1), nest);
                    changed.Add(item.IDProduct);
                }
            }
            // Deletes AutoGroupingBase records whose base no longer has any product, such as a set
            // emptied by the loop above. Only these records are deleted; the ProductBase rows are
            // left in place.
            await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                "DELETE FROM dbo.AutoGroupingBase WHERE NOT EXISTS (SELECT 1 FROM dbo.Product WHERE Product.intIDProductBase = AutoGroupingBase.intIDProductBase)");

            await SetCatalogUpdatedAsync(changed, started);
            string message = string.Format("Automatic grouping: {0} variant sets, {1} products changed.", sets, changed.Count);
            Write(logger, message);
            return Done(message);
        }

        /// <summary>
        /// Inserts a ProductBase of the given type and returns its new ID, read with SCOPE_IDENTITY
        /// in the same batch.
        /// </summary>
        private async Task<int> newBase(int type)
        {
            return Convert.ToInt32(await Core.DBEngineMod.ExecuteScalarAsync(CommandType.Text,
                "INSERT INTO dbo.ProductBase (Type) VALUES (@type); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                new SqlParameter("@type", type)));
        }

        /// <summary>
        /// Moves the product to the base and stamps its ISObject as changed now by the nest. It
        /// then updates the in-memory item, so the clean-up loop sees the new base.
        /// </summary>
        private async Task setBase(Item item, int idBase, int nest)
        {
            await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                "UPDATE dbo.Product SET intIDProductBase = @base WHERE intIDProduct = @id",
                new SqlParameter("@base", idBase), new SqlParameter("@id", item.IDProduct));
            await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                "UPDATE dbo.ISObject SET datChangedOn = @now, intChangedByNest = @nest WHERE intIDISObject = @id",
                new SqlParameter("@now", DateTime.Now),
                new SqlParameter("@nest", nest > 0 ? (object)nest : DBNull.Value),
                new SqlParameter("@id", item.IDISObject));
            item.IDProductBase = idBase;
        }

        private async Task<int> getNestID()
        {
            object id = await Core.DBEngineMod.ExecuteScalarAsync(CommandType.Text,
                "SELECT intIDNest FROM dbo.Nest WHERE strTextID = @id", new SqlParameter("@id", NestTextID));
            return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
        }
    }
}
