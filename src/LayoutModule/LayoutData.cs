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
        internal static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);

        internal readonly List<TemplateSetRow> TemplateSets = new List<TemplateSetRow>();
        internal readonly List<TemplateSetVersionRow> TemplateSetVersions = new List<TemplateSetVersionRow>();
        internal readonly List<SchemaRow> Schemata = new List<SchemaRow>();
        internal readonly List<SkinRow> Skins = new List<SkinRow>();
        internal readonly List<ProfileRow> Profiles = new List<ProfileRow>();
        internal readonly List<ProfileItemRow> ProfileLanguages = new List<ProfileItemRow>();
        internal readonly List<ProfileItemRow> ProfileCurrencies = new List<ProfileItemRow>();
        internal readonly List<ProfileFilterRow> ProfileFilters = new List<ProfileFilterRow>();
        internal readonly List<SkinUsageRow> SkinUsages = new List<SkinUsageRow>();
        internal readonly Dictionary<string, int> Domains = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, List<KeyValuePair<string, string>>> StartupConditions =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<LayoutRow> Layouts = new List<LayoutRow>();
        internal readonly List<TemplateRow> Templates = new List<TemplateRow>();
        internal readonly List<TextRow> Texts = new List<TextRow>();
        internal readonly List<ImageRow> Images = new List<ImageRow>();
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
            return core.GetCachedData("LayoutData", MaxAge, db => new LayoutData(db));
        }

        internal TemplateSetRow FindTemplateSet(int id)
        {
            return TemplateSets.Find(t => t.ID == id);
        }

        internal SchemaRow FindSchema(int id)
        {
            return Schemata.Find(s => s.ID == id);
        }

        internal SkinRow FindSkin(int id)
        {
            return Skins.Find(s => s.ID == id);
        }

        internal SkinRow FindSkin(string uniqueID)
        {
            if (string.IsNullOrEmpty(uniqueID))
                return null;
            return Skins.Find(s => string.Equals(s.UniqueID, uniqueID.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal ProfileRow FindProfile(int id)
        {
            return Profiles.Find(p => p.ID == id);
        }

        /// <summary>
        /// The profile flagged as default, else the first one.
        /// </summary>
        internal ProfileRow DefaultProfile
        {
            get
            {
                ProfileRow row = Profiles.Find(p => p.IsDefault);
                return row ?? (Profiles.Count > 0 ? Profiles[0] : null);
            }
        }

        /// <summary>
        /// The layout rows of the page identifier in the template set (empty when none).
        /// </summary>
        internal List<LayoutRow> FindLayouts(int idTemplateSet, string pageIdentifier)
        {
            string ident = pageIdentifier ?? string.Empty;
            return Layouts.FindAll(l => l.IDTemplateSet == idTemplateSet
                && string.Equals(l.PageIdentifier, ident, StringComparison.OrdinalIgnoreCase));
        }

        private void load(DBEngine db)
        {
            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTemplateSet, strUniqueID, strName, strDirectory, strSelectedVariant, strSelectedVersion, bitDefault " +
                "FROM dbo.LAY_TemplateSet ORDER BY intIDTemplateSet"))
            {
                while (r.Read())
                    TemplateSets.Add(new TemplateSetRow
                    {
                        ID = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        Directory = readString(r, 3),
                        SelectedVariant = readString(r, 4),
                        SelectedVersion = readString(r, 5),
                        IsDefault = readBool(r, 6)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDTemplateSet, strVersion, intOrder FROM dbo.LAY_TemplateSetVersion ORDER BY intIDTemplateSet, intOrder"))
            {
                while (r.Read())
                    TemplateSetVersions.Add(new TemplateSetVersionRow { IDTemplateSet = readInt(r, 0), Version = readString(r, 1), Order = readInt(r, 2) });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDSchema, strUniqueID, strName, strDirectory, strCssFile, intIDOriginalSchema FROM dbo.LAY_Schema ORDER BY intIDSchema"))
            {
                while (r.Read())
                    Schemata.Add(new SchemaRow
                    {
                        ID = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        Directory = readString(r, 3),
                        CssFile = readString(r, 4),
                        IDOriginalSchema = readNullableInt(r, 5)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDSkin, strUniqueID, strName, intIDTemplateSet, intIDSchema FROM dbo.LAY_Skin ORDER BY intIDSkin"))
            {
                while (r.Read())
                    Skins.Add(new SkinRow
                    {
                        ID = readInt(r, 0),
                        UniqueID = readString(r, 1),
                        Name = readString(r, 2),
                        IDTemplateSet = readInt(r, 3),
                        IDSchema = readInt(r, 4)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, strUniqueID, strName, intIDDefaultLanguage, intIDDefaultLevel, bitDefault FROM dbo.LAY_Profile ORDER BY intIDProfile"))
            {
                while (r.Read())
                    Profiles.Add(new ProfileRow
                    {
                        ID = readInt(r, 0),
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
                    ProfileLanguages.Add(new ProfileItemRow { IDProfile = readInt(r, 0), IDItem = readInt(r, 1), Order = readInt(r, 2) });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, intIDCurrency FROM dbo.LAY_ProfileCurrency ORDER BY intIDProfile, intIDCurrency"))
            {
                while (r.Read())
                    ProfileCurrencies.Add(new ProfileItemRow { IDProfile = readInt(r, 0), IDItem = readInt(r, 1) });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDProfile, intIDFilter, intIDSelectConditionNode, intOrder FROM dbo.LAY_ProfileFilter ORDER BY intIDProfile, intOrder, intIDFilter"))
            {
                while (r.Read())
                    ProfileFilters.Add(new ProfileFilterRow
                    {
                        IDProfile = readInt(r, 0),
                        IDFilter = readInt(r, 1),
                        IDSelectConditionNode = readNullableInt(r, 2),
                        Order = readInt(r, 3)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT intIDSkinUsageCondition, intIDProfile, intIDSkin, bitDefault, intOrder FROM dbo.LAY_SkinUsageCondition " +
                "ORDER BY intIDProfile, intOrder, intIDSkinUsageCondition"))
            {
                while (r.Read())
                    SkinUsages.Add(new SkinUsageRow
                    {
                        ID = readInt(r, 0),
                        IDProfile = readInt(r, 1),
                        IDSkin = readInt(r, 2),
                        IsDefault = readBool(r, 3),
                        Order = readInt(r, 4)
                    });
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
                while (r.Read())
                    Texts.Add(new TextRow
                    {
                        TextID = readString(r, 0),
                        IDLanguage = readNullableInt(r, 1),
                        IDProfile = readNullableInt(r, 2),
                        Value = readString(r, 3)
                    });
            }

            using (SqlDataReader r = db.ExecuteReader(CommandType.Text,
                "SELECT strExternalID, intIDSchema, intIDLanguage, strPath, intWidth, intHeight, strAlt FROM dbo.LAY_Image"))
            {
                while (r.Read())
                    Images.Add(new ImageRow
                    {
                        ExternalID = readString(r, 0),
                        IDSchema = readInt(r, 1),
                        IDLanguage = readNullableInt(r, 2),
                        Path = readString(r, 3),
                        Width = readNullableInt(r, 4),
                        Height = readNullableInt(r, 5),
                        Alt = readString(r, 6)
                    });
            }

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
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
        }

        private static int? readNullableInt(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i));
        }

        private static string readString(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? string.Empty : Convert.ToString(r.GetValue(i));
        }

        private static bool readBool(IDataRecord r, int i)
        {
            return !r.IsDBNull(i) && Convert.ToBoolean(r.GetValue(i));
        }

        #region Rows

        internal sealed class TemplateSetRow
        {
            internal int ID;
            internal string UniqueID;
            internal string Name;
            internal string Directory;
            internal string SelectedVariant;
            internal string SelectedVersion;
            internal bool IsDefault;
        }

        internal sealed class TemplateSetVersionRow
        {
            internal int IDTemplateSet;
            internal string Version;
            internal int Order;
        }

        internal sealed class SchemaRow
        {
            internal int ID;
            internal string UniqueID;
            internal string Name;
            internal string Directory;
            internal string CssFile;
            internal int? IDOriginalSchema;
        }

        internal sealed class SkinRow
        {
            internal int ID;
            internal string UniqueID;
            internal string Name;
            internal int IDTemplateSet;
            internal int IDSchema;
        }

        internal sealed class ProfileRow
        {
            internal int ID;
            internal string UniqueID;
            internal string Name;
            internal int? IDDefaultLanguage;
            internal int? IDDefaultLevel;
            internal bool IsDefault;
        }

        internal sealed class ProfileItemRow
        {
            internal int IDProfile;
            internal int IDItem;
            internal int Order;
        }

        internal sealed class ProfileFilterRow
        {
            internal int IDProfile;
            internal int IDFilter;
            internal int? IDSelectConditionNode;
            internal int Order;
        }

        internal sealed class SkinUsageRow
        {
            internal int ID;
            internal int IDProfile;
            internal int IDSkin;
            internal bool IsDefault;
            internal int Order;
        }

        internal sealed class LayoutRow
        {
            internal int IDTemplateSet;
            internal string PageIdentifier;
            internal string Position;
            internal string Template;
        }

        internal sealed class TemplateRow
        {
            internal int IDTemplateSet;
            internal string PageIdentifier;
            internal string UsageType;
            internal string Template;
        }

        internal sealed class TextRow
        {
            internal string TextID;
            internal int? IDLanguage;
            internal int? IDProfile;
            internal string Value;
        }

        internal sealed class ImageRow
        {
            internal string ExternalID;
            internal int IDSchema;
            internal int? IDLanguage;
            internal string Path;
            internal int? Width;
            internal int? Height;
            internal string Alt;
        }

        #endregion
    }
}
