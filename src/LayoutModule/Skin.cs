using System;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.LayoutModule
{
    /// <summary>
    /// A skin of the shop (dbo.LAY_Skin): the template set of the pages with the schema
    /// (styles and images) they are shown in.
    /// </summary>
    public class Skin
    {
        /// <summary>
        /// Reads the skin with the given ID (throws EdbItmNotExists when there is none).
        /// </summary>
        public Skin(BusinessCore businessCore, int idSkin)
            : this(LayoutData.Get(requireCore(businessCore)), idSkin)
        {
        }

        internal Skin(LayoutData data, int idSkin)
        {
            LayoutData.SkinRow row = data.FindSkin(idSkin);
            if (row == null)
                throw new EdbItmNotExists("Skin " + idSkin + " does not exist.");
            init(data, row);
        }

        internal Skin(LayoutData data, LayoutData.SkinRow row)
        {
            init(data, row);
        }

        private void init(LayoutData data, LayoutData.SkinRow row)
        {
            IDSkin = row.ID;
            UniqueID = row.UniqueID;
            Name = row.Name;
            TemplateSet = TemplateSet.Create(data, row.IDTemplateSet);
            Schema = Schema.Create(data, row.IDSchema);
        }

        private static BusinessCore requireCore(BusinessCore businessCore)
        {
            return businessCore;
        }

        /// <summary>
        /// Key of the skin.
        /// </summary>
        public int IDSkin { get; private set; }

        /// <summary>
        /// Text key of the skin.
        /// </summary>
        public string UniqueID { get; private set; }

        /// <summary>
        /// Name of the skin.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Key of the template set.
        /// </summary>
        public int IDTemplateSet
        {
            get { return TemplateSet.IDTemplateSet; }
        }

        /// <summary>
        /// The template set of the skin.
        /// </summary>
        public TemplateSet TemplateSet { get; private set; }

        /// <summary>
        /// The schema of the skin.
        /// </summary>
        public Schema Schema { get; private set; }

        public override string ToString()
        {
            return UniqueID;
        }
    }

    /// <summary>
    /// A template set (dbo.LAY_TemplateSet): the templates under
    /// ~/layout/templates/&lt;Directory&gt;[/&lt;version&gt;], with the chosen variant and version.
    /// </summary>
    public class TemplateSet
    {
        internal static TemplateSet Create(LayoutData data, int idTemplateSet)
        {
            LayoutData.TemplateSetRow row = data.FindTemplateSet(idTemplateSet);
            if (row == null)
                throw new EdbItmNotExists("Template set " + idTemplateSet + " does not exist.");
            return new TemplateSet
            {
                IDTemplateSet = row.ID,
                UniqueID = row.UniqueID,
                Name = row.Name,
                Directory = row.Directory,
                SelectedVariant = row.SelectedVariant ?? string.Empty,
                SelectedVersion = row.SelectedVersion ?? string.Empty,
                IsDefault = row.IsDefault
            };
        }

        /// <summary>
        /// Key of the template set.
        /// </summary>
        public int IDTemplateSet { get; private set; }

        /// <summary>
        /// Text key of the template set.
        /// </summary>
        public string UniqueID { get; private set; }

        /// <summary>
        /// Name of the template set.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Folder of the template set under ~/layout/templates.
        /// </summary>
        public string Directory { get; private set; }

        /// <summary>
        /// Chosen variant (empty = none).
        /// </summary>
        public string SelectedVariant { get; private set; }

        /// <summary>
        /// Chosen version (empty = not chosen, "0" = no version).
        /// </summary>
        public string SelectedVersion { get; private set; }

        /// <summary>
        /// True for the shop's default template set.
        /// </summary>
        public bool IsDefault { get; private set; }
    }

    /// <summary>
    /// A schema (dbo.LAY_Schema): styles and images under ~/layout/schemata/&lt;Directory&gt;; a
    /// derived schema falls back to the files of its original schema.
    /// </summary>
    public class Schema
    {
        internal static Schema Create(LayoutData data, int idSchema)
        {
            return create(data, idSchema, 0);
        }

        private static Schema create(LayoutData data, int idSchema, int depth)
        {
            LayoutData.SchemaRow row = data.FindSchema(idSchema);
            if (row == null)
                throw new EdbItmNotExists("Schema " + idSchema + " does not exist.");
            Schema schema = new Schema
            {
                IDSchema = row.ID,
                UniqueID = row.UniqueID,
                Name = row.Name,
                Directory = row.Directory,
                CssFile = string.IsNullOrEmpty(row.CssFile) ? "style.css" : row.CssFile
            };
            // the chain of originals is followed a few levels only (a cycle stops there)
            if (row.IDOriginalSchema.HasValue && row.IDOriginalSchema.Value != row.ID && depth < 5)
                schema.OriginalSchema = create(data, row.IDOriginalSchema.Value, depth + 1);
            return schema;
        }

        /// <summary>
        /// Key of the schema.
        /// </summary>
        public int IDSchema { get; private set; }

        /// <summary>
        /// Text key of the schema.
        /// </summary>
        public string UniqueID { get; private set; }

        /// <summary>
        /// Name of the schema.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Folder of the schema under ~/layout/schemata.
        /// </summary>
        public string Directory { get; private set; }

        /// <summary>
        /// The style sheet of the schema, relative to its folder.
        /// </summary>
        public string CssFile { get; private set; }

        /// <summary>
        /// The schema this one is derived from, or null.
        /// </summary>
        public Schema OriginalSchema { get; private set; }

        /// <summary>
        /// Virtual path of the schema's style sheet.
        /// </summary>
        public string CssPath
        {
            get { return "~/layout/schemata/" + Directory + "/" + CssFile; }
        }
    }

    /// <summary>
    /// An image of a schema (dbo.LAY_Image), looked up by its external ID.
    /// </summary>
    public class Image
    {
        internal Image(string externalID, string virtualPath, int? width, int? height, string alt)
        {
            ExternalID = externalID;
            Path = virtualPath;
            Width = width;
            Height = height;
            Alt = alt ?? string.Empty;
        }

        /// <summary>
        /// External ID of the image.
        /// </summary>
        public string ExternalID { get; private set; }

        /// <summary>
        /// Virtual path of the image file (~/layout/schemata/...).
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Width in pixels, when known.
        /// </summary>
        public int? Width { get; private set; }

        /// <summary>
        /// Height in pixels, when known.
        /// </summary>
        public int? Height { get; private set; }

        /// <summary>
        /// Alternative text.
        /// </summary>
        public string Alt { get; private set; }

        public override string ToString()
        {
            return Path;
        }
    }
}
