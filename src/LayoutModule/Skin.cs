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
        {
            Skin skin = LayoutData.Get(businessCore).FindSkin(idSkin);
            if (skin == null)
                throw new EdbItmNotExists("Skin " + idSkin + " does not exist.");
            IDSkin = skin.IDSkin;
            UniqueID = skin.UniqueID;
            Name = skin.Name;
            TemplateSet = skin.TemplateSet;
            Schema = skin.Schema;
        }

        internal Skin()
        {
        }

        /// <summary>
        /// Key of the skin.
        /// </summary>
        public int IDSkin { get; internal set; }

        /// <summary>
        /// Text key of the skin.
        /// </summary>
        public string UniqueID { get; internal set; }

        /// <summary>
        /// Name of the skin.
        /// </summary>
        public string Name { get; internal set; }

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
        public TemplateSet TemplateSet { get; internal set; }

        /// <summary>
        /// The schema of the skin.
        /// </summary>
        public Schema Schema { get; internal set; }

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
        /// <summary>
        /// The version of the highest order (empty when it has no versions).
        /// </summary>
        internal string LastVersion = string.Empty;

        /// <summary>
        /// Key of the template set.
        /// </summary>
        public int IDTemplateSet { get; internal set; }

        /// <summary>
        /// Text key of the template set.
        /// </summary>
        public string UniqueID { get; internal set; }

        /// <summary>
        /// Name of the template set.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Folder of the template set under ~/layout/templates.
        /// </summary>
        public string Directory { get; internal set; }

        /// <summary>
        /// Chosen variant (empty = none).
        /// </summary>
        public string SelectedVariant { get; internal set; }

        /// <summary>
        /// Chosen version (empty = not chosen, "0" = no version).
        /// </summary>
        public string SelectedVersion { get; internal set; }

        /// <summary>
        /// True for the shop's default template set.
        /// </summary>
        public bool IsDefault { get; internal set; }
    }

    /// <summary>
    /// A schema (dbo.LAY_Schema): styles and images under ~/layout/schemata/&lt;Directory&gt;; a
    /// derived schema falls back to the files of its original schema.
    /// </summary>
    public class Schema
    {
        /// <summary>
        /// Key of the schema.
        /// </summary>
        public int IDSchema { get; internal set; }

        /// <summary>
        /// Text key of the schema.
        /// </summary>
        public string UniqueID { get; internal set; }

        /// <summary>
        /// Name of the schema.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Folder of the schema under ~/layout/schemata.
        /// </summary>
        public string Directory { get; internal set; }

        /// <summary>
        /// The style sheet of the schema, relative to its folder.
        /// </summary>
        public string CssFile { get; internal set; }

        /// <summary>
        /// The schema this one is derived from, or null.
        /// </summary>
        public Schema OriginalSchema { get; internal set; }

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
        internal Image()
        {
        }

        internal int IDSchema;
        internal int? IDLanguage;

        /// <summary>
        /// External ID of the image.
        /// </summary>
        public string ExternalID { get; internal set; }

        /// <summary>
        /// Virtual path of the image file (~/layout/schemata/...).
        /// </summary>
        public string Path { get; internal set; }

        /// <summary>
        /// Width in pixels, when known.
        /// </summary>
        public int? Width { get; internal set; }

        /// <summary>
        /// Height in pixels, when known.
        /// </summary>
        public int? Height { get; internal set; }

        /// <summary>
        /// Alternative text.
        /// </summary>
        public string Alt { get; internal set; }

        public override string ToString()
        {
            return Path;
        }
    }
}
