/*
 * Reads the dbo.LAY_* layout tables through one DBEngine into lists and dictionaries, then answers
 * lookups against that snapshot. Get asks the core's cache for the "LayoutData" entry and supplies
 * a factory that runs the private constructor and so load. load reads the tables in a fixed order
 * because later tables resolve their IDs against lists already filled. Template sets and schemata
 * come before skins, skins and profiles come before skin usage conditions, and tags come before
 * tag properties. Skins, skin usage conditions, images, versions and profile details whose
 * references don't resolve are dropped, while layouts, templates and texts keep their raw IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// The layout data of the shop database (tables dbo.LAY_*) as one read-only snapshot per
    /// database, kept in the shop's cache (so clearing the cache reads it again) for
    /// <see cref="MaxAge"/>.
    /// </summary>
    internal sealed class LayoutData
    {
        /// <summary>
        /// The age passed to the core's cache together with the "LayoutData" key and the factory.
        /// </summary>
        internal static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);

        internal readonly List<TemplateSet> TemplateSets = new List<TemplateSet>();
        internal readonly List<Schema> Schemata = new List<Schema>();
        internal readonly List<Skin> Skins = new List<Skin>();
        internal readonly List<Profile> Profiles = new List<Profile>();
        /// <summary>
        /// Trimmed domain name to profile ID, compared case-insensitively. A repeated domain keeps
        /// the last row read, and the LAY_Domain query has no ORDER BY, so the query does not fix
        /// which row that is.
        /// </summary>
        internal readonly Dictionary<string, int> Domains = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trimmed domain to its name/value pairs in strName order. Keys are case-insensitive, so
        /// "Shop.com " and "shop.com" share one list.
        /// </summary>
        internal readonly Dictionary<string, List<KeyValuePair<string, string>>> StartupConditions =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<LayoutRow> Layouts = new List<LayoutRow>();
        internal readonly List<TemplateRow> Templates = new List<TemplateRow>();
        internal readonly List<TextRow> Texts = new List<TextRow>();
        internal readonly List<Image> Images = new List<Image>();
        /// <summary>
        /// Tags by name, case-insensitive. When two tags share a name, the one with the lower
        /// intIDTag is kept here. The other still receives its properties through tagsByID in load,
        /// but it can't be reached by name.
        /// </summary>
        internal readonly Dictionary<string, Tag> Tags = new Dictionary<string, Tag>(StringComparer.OrdinalIgnoreCase);

        private LayoutData(DBEngine db)
        {
            load(db);
        }

        /// <summary>
        /// The current snapshot of the core's database.
        /// </summary>
        internal static LayoutData Get(BusinessCore core)
        {
            // The factory is given a DBEngine and builds a complete snapshot from it.
            return core.GetCachedData("LayoutData", MaxAge, db => new LayoutData(db));
        }

        internal TemplateSet FindTemplateSet(int id)
        {
            // A linear search that returns the first match or null. Because the lists are read in
            // ID order, that is the lowest matching entry.
            return TemplateSets.Find(t => t.IDTemplateSet == id);
        }

        internal Schema FindSchema(int id)
        {
            return Schemata.Find(s => s.IDSchema == id);
        }

        internal Skin FindSkin(int id)
        {
            return Skins.Find(s => s.IDSkin == id);
        }

        internal Skin FindSkin(string uniqueID)
        {
            // Null and empty return null. A whitespace-only value gets past this check, is trimmed
            // to "" below, and then matches a skin whose strUniqueID was NULL or empty, since
            // readString stores those as "".
            if (string.IsNullOrEmpty(uniqueID))
                return null;
            // Only the argument is trimmed; stored IDs are compared as read, so a stored " abc"
            // does not match "abc".
            return Skins.Find(s => string.Equals(s.UniqueID, uniqueID.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal Profile FindProfile(int id)
        {
            return Profiles.Find(p => p.IDProfile == id);
        }

        /// <summary>
        /// The profile flagged as default, else the first one.
        /// </summary>
        internal Profile DefaultProfile
        {
            get
            {
                // Profiles are in intIDProfile order, so among several flagged profiles the lowest
                // ID wins.
                Profile profile = Profiles.Find(p => p.IsDefault);
                // With no flagged profile the lowest-ID profile is returned, and null only when no
                // profiles exist.
                return profile ?? (Profiles.Count > 0 ? Profiles[0] : null);
            }
        }

        /// <summary>
        /// The layout rows of the page identifier in the template set (empty when none).
        /// </summary>
        internal List<LayoutRow> FindLayouts(int idTemplateSet, string pageIdentifier)
        {
            // A null identifier matches rows whose strPageIdentifier was NULL or empty, because
            // readString turns NULL into "".
            string ident = pageIdentifier ?? string.Empty;
            // FindAll returns a new list, empty when nothing matches, in the query's
            // page-then-position order.
            return Layouts.FindAll(l => l.IDTemplateSet == idTemplateSet
                && string.Equals(l.PageIdentifier, ident, StringComparison.OrdinalIgnoreCase));
        }

        private void load(DBEngine db)
        {
            // Must run first: the version, skin and image steps below look template sets and
            // schemata up through the Find methods.
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTemplateSet, strUniqueID, strName, strDirectory, strSelectedVariant, strSelectedVersion, bitDefault " +
                "FROM dbo.LAY_TemplateSet ORDER BY intIDTemplateSet"))
            {
                while (r.Read())
                    TemplateSets.Add(new TemplateSet
                    {
                        IDTemplateSet = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        Directory = readString(r, 3),
                        SelectedVariant = readString(r, 4),
                        SelectedVersion = readString(r, 5),
                        IsDefault = readBool(r, 6)
                    });
            }

            // the versions by order, so the last one read is the last version
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTemplateSet, strVersion FROM dbo.LAY_TemplateSetVersion ORDER BY intIDTemplateSet, intOrder"))
            {
                while (r.Read())
                {
                    // Versions of an unknown template set are skipped.
                    TemplateSet set = FindTemplateSet(readInt(r, 0));
                    if (set != null)
                        set.LastVersion = readString(r, 1);
                }
            }

            // Links are gathered here and resolved only after all schemata are read, because an
            // original may have a higher ID than the schema that points to it.
            Dictionary<Schema, int> originals = new Dictionary<Schema, int>();
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDSchema, strUniqueID, strName, strDirectory, strCssFile, intIDOriginalSchema FROM dbo.LAY_Schema ORDER BY intIDSchema"))
            {
                while (r.Read())
                {
                    string cssFile = readString(r, 4);
                    Schema schema = new Schema
                    {
                        IDSchema = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        Directory = readString(r, 3),
                        CssFile = cssFile.Length == 0 ? "style.css" : cssFile
                    };
                    Schemata.Add(schema);
                    // Tested directly, because readInt would turn a NULL into 0 and create a link
                    // to schema 0.
                    if (!r.IsDBNull(5))
                        originals[schema] = readInt(r, 5);
                }
            }
            // a link to an original that would close a cycle is left out
            foreach (KeyValuePair<Schema, int> link in originals)
            {
                Schema original = FindSchema(link.Value);
                Schema s = original;
                // Walks the chain upward from the proposed original; reaching link.Key means
                // linking would close a loop. For A→B and B→A, the link handled first (say A's) is
                // set, because B has no original yet. B's walk then goes A, A.OriginalSchema = B,
                // stops there, and B stays unlinked. Which of the two links survives depends on
                // the order in which the dictionary yields them.
                while (s != null && s != link.Key)
                    s = s.OriginalSchema;
                // A self-link stops the loop at once with s set, so it is skipped. An unknown
                // original gives s null and assigns null.
                if (s == null)
                    link.Key.OriginalSchema = original;
            }

            // a skin whose template set or schema is missing is left out
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDSkin, strUniqueID, strName, intIDTemplateSet, intIDSchema FROM dbo.LAY_Skin ORDER BY intIDSkin"))
            {
                while (r.Read())
                {
                    Skin skin = new Skin
                    {
                        IDSkin = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        TemplateSet = FindTemplateSet(readInt(r, 3)),
                        Schema = FindSchema(readInt(r, 4))
                    };
                    // A NULL intIDTemplateSet or intIDSchema reads as 0 and only resolves if a set
                    // or schema with ID 0 exists.
                    if (skin.TemplateSet != null && skin.Schema != null)
                        Skins.Add(skin);
                }
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, strUniqueID, strName, intIDDefaultLanguage, intIDDefaultLevel, bitDefault FROM dbo.LAY_Profile ORDER BY intIDProfile"))
            {
                while (r.Read())
                    Profiles.Add(new Profile
                    {
                        IDProfile = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        IDDefaultLanguage = readNullableInt(r, 3),
                        IDDefaultLevel = readNullableInt(r, 4),
                        IsDefault = readBool(r, 5)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, intIDLanguage, intOrder FROM dbo.LAY_ProfileLanguage ORDER BY intIDProfile, intOrder, intIDLanguage"))
            {
                while (r.Read())
                {
                    Profile profile = FindProfile(readInt(r, 0));
                    if (profile != null)
                        profile.LanguageOrders.Add(new KeyValuePair<int, int>(readInt(r, 1), readInt(r, 2)));
                }
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, intIDCurrency FROM dbo.LAY_ProfileCurrency ORDER BY intIDProfile, intIDCurrency"))
            {
                while (r.Read())
                {
                    Profile profile = FindProfile(readInt(r, 0));
                    if (profile != null)
                        profile.CurrencyIDs.Add(readInt(r, 1));
                }
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, intIDFilter, intIDSelectConditionNode FROM dbo.LAY_ProfileFilter ORDER BY intIDProfile, intOrder, intIDFilter"))
            {
                while (r.Read())
                {
                    Profile profile = FindProfile(readInt(r, 0));
                    if (profile != null)
                        profile.FilterNodes.Add(new KeyValuePair<int, int?>(readInt(r, 1), readNullableInt(r, 2)));
                }
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDSkinUsageCondition, intIDProfile, intIDSkin, bitDefault, intOrder FROM dbo.LAY_SkinUsageCondition " +
                "ORDER BY intIDProfile, intOrder, intIDSkinUsageCondition"))
            {
                while (r.Read())
                {
                    Profile profile = FindProfile(readInt(r, 1));
                    Skin skin = FindSkin(readInt(r, 2));
                    // Skins were already filtered, so a condition on a skin dropped for a missing
                    // template set or schema disappears too.
                    if (profile != null && skin != null)
                        profile.AllSkinUsageConditions.Add(new SkinUsageCondition(readInt(r, 0), skin, readBool(r, 3), readInt(r, 4)));
                }
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text, "SELECT strDomain, intIDProfile FROM dbo.LAY_Domain"))
            {
                while (r.Read())
                    Domains[readString(r, 0).Trim()] = readInt(r, 1);
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT strDomain, strName, strValue FROM dbo.LAY_StartupCondition ORDER BY strDomain, strName"))
            {
                while (r.Read())
                {
                    string domain = readString(r, 0).Trim();
                    List<KeyValuePair<string, string>> list;
                    if (!StartupConditions.TryGetValue(domain, out list))
                    {
                        list = new List<KeyValuePair<string, string>>();
                        StartupConditions[domain] = list;
                    }
                    // Names and values are stored untrimmed, in strName order per domain.
                    list.Add(new KeyValuePair<string, string>(readString(r, 1), readString(r, 2)));
                }
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTemplateSet, strPageIdentifier, strPosition, strTemplate FROM dbo.LAY_Layout ORDER BY intIDTemplateSet, strPageIdentifier, strPosition"))
            {
                while (r.Read())
                    Layouts.Add(new LayoutRow
                    {
                        IDTemplateSet = readInt(r, 0),
                        PageIdentifier = readString(r, 1),
                        Position = readString(r, 2),
                        Template = readString(r, 3)
                    });
            }

            // No ORDER BY and no filtering: rows keep their raw template set IDs, whether or not
            // the set exists.
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTemplateSet, strPageIdentifier, strUsageType, strTemplate FROM dbo.LAY_Template"))
            {
                while (r.Read())
                    Templates.Add(new TemplateRow
                    {
                        IDTemplateSet = readInt(r, 0),
                        PageIdentifier = readString(r, 1),
                        UsageType = readString(r, 2),
                        Template = readString(r, 3)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT strTextID, intIDLanguage, intIDProfile, strValue FROM dbo.LAY_Text"))
            {
                // Language and profile stay null where the columns are NULL.
                while (r.Read())
                    Texts.Add(new TextRow
                    {
                        TextID = readString(r, 0),
                        IDLanguage = readNullableInt(r, 1),
                        IDProfile = readNullableInt(r, 2),
                        Value = readString(r, 3)
                    });
            }

            // the image files lie in the folder of their schema (images of a missing schema are left out)
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT strExternalID, intIDSchema, intIDLanguage, strPath, intWidth, intHeight, strAlt FROM dbo.LAY_Image"))
            {
                while (r.Read())
                {
                    // Only the ID is checked; the schema's own Directory is used below.
                    Schema schema = FindSchema(readInt(r, 1));
                    if (schema != null)
                        Images.Add(new Image
                        {
                            ExternalID = readString(r, 0),
                            IDSchema = schema.IDSchema,
                            IDLanguage = readNullableInt(r, 2),
                            Path = "~/layout/schemata/" + schema.Directory + "/" + readString(r, 3).Replace('\\', '/').TrimStart('/'),
                            Width = readNullableInt(r, 4),
                            Height = readNullableInt(r, 5),
                            Alt = readString(r, 6)
                        });
                }
            }

            // Keeps every tag by its ID, including same-named ones left out of Tags, so each
            // property row reaches its own tag.
            Dictionary<int, Tag> tagsByID = new Dictionary<int, Tag>();
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text, "SELECT intIDTag, strName FROM dbo.LAY_ConfigTag ORDER BY intIDTag"))
            {
                while (r.Read())
                {
                    Tag tag = new Tag(readString(r, 1));
                    tagsByID[readInt(r, 0)] = tag;
                    if (!Tags.ContainsKey(tag.Name))
                        Tags.Add(tag.Name, tag);
                }
            }
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTag, strName, strType, strValue FROM dbo.LAY_ConfigTagProperty ORDER BY intIDTag, intOrder, strName"))
            {
                while (r.Read())
                {
                    Tag tag;
                    if (tagsByID.TryGetValue(readInt(r, 0), out tag))
                        tag.TagProperties.Add(new TagProperties(readString(r, 1), resolveType(readString(r, 2)), r.IsDBNull(3) ? null : r.GetString(3)));
                }
            }
        }

        /// <summary>
        /// The .NET type of a stored configuration value type name (unknown names are strings).
        /// </summary>
        private static Type resolveType(string typeName)
        {
            // Null is treated as "", and names are trimmed and lowercased first. For example, "
            // Int32 " becomes "int32" and resolves to int, while null or an unknown name resolves
            // to string.
            switch ((typeName ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "bool":
                case "boolean":
                    return typeof(bool);
                case "int":
                case "int32":
                case "integer":
                    return typeof(int);
                case "long":
                case "int64":
                    return typeof(long);
                case "double":
                case "float":
                    return typeof(double);
                case "decimal":
                    return typeof(decimal);
                case "datetime":
                case "date":
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }

        private static int readInt(IDataRecord r, int i)
        {
            // NULL reads as 0. Convert.ToInt32 accepts any numeric column type, throws
            // OverflowException for values outside the int range, and rounds fractional values to
            // the nearest even integer.
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
        }

        private static int? readNullableInt(IDataRecord r, int i)
        {
            // Same conversion as readInt, but NULL stays null, so callers can tell an absent ID
            // from 0.
            return r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i));
        }

        private static string readString(IDataRecord r, int i)
        {
            // NULL reads as "", so string fields filled through here are never null.
            return r.IsDBNull(i) ? string.Empty : Convert.ToString(r.GetValue(i));
        }

        private static bool readBool(IDataRecord r, int i)
        {
            // NULL reads as false; other values go through Convert.ToBoolean.
            return !r.IsDBNull(i) && Convert.ToBoolean(r.GetValue(i));
        }

        #region Rows

        /// <summary>
        /// One LAY_Layout row, kept as read. FindLayouts selects these by set and page, and each
        /// row's position is paired with a template.
        /// </summary>
        internal sealed class LayoutRow
        {
            internal int IDTemplateSet;
            internal string PageIdentifier;
            internal string Position;
            internal string Template;
        }

        /// <summary>
        /// One LAY_Template row, kept as read and unordered, with no check that the template set
        /// exists.
        /// </summary>
        internal sealed class TemplateRow
        {
            internal int IDTemplateSet;
            internal string PageIdentifier;
            internal string UsageType;
            internal string Template;
        }

        /// <summary>
        /// One LAY_Text row. The language and profile are null where the columns are NULL.
        /// </summary>
        internal sealed class TextRow
        {
            internal string TextID;
            internal int? IDLanguage;
            internal int? IDProfile;
            internal string Value;
        }

        #endregion
    }
}
