using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Quaretix.InShop.BusinessLayer.BusinessConfig
{
    /// <summary>
    /// Configuration of the business layer read from BusinessLayer.xml in the modules config
    /// folder: the constraints (named fields) that collections are filtered and ordered by.
    /// <code>
    /// &lt;BusinessLayer&gt;&lt;Constraints&gt;
    ///   &lt;Constraint name="ProductName" field="Product.strName" type="text" /&gt;
    ///   &lt;Constraint name="InLevelID" field="il.intIDLevel" type="int"
    ///       exists="SELECT 1 FROM dbo.Inlevels il WHERE il.intIDProduct = Product.intIDProduct" /&gt;
    /// &lt;/Constraints&gt;&lt;/BusinessLayer&gt;
    /// </code>
    /// Types: text, int, float, bool, datetime. A field holding tree nodes may name the query of
    /// the child nodes of the nodes in {0} (attribute "children"), so that a search on a node
    /// takes its sub-nodes too.
    /// </summary>
    public class BusinessLayerConfig
    {
        /// <summary>
        /// File name of the configuration inside the config folder.
        /// </summary>
        public const string FileName = "BusinessLayer.xml";

        private readonly Dictionary<string, ConstraintDef> _constraints =
            new Dictionary<string, ConstraintDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the configuration from the given folder.
        /// </summary>
        public BusinessLayerConfig(string configPath)
        {
            string fileName = Path.Combine(configPath ?? string.Empty, FileName);
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Business layer configuration not found.", fileName);

            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlNodeList nodes = doc.SelectNodes("/BusinessLayer/Constraints/Constraint");
            foreach (XmlElement el in nodes)
            {
                string name = el.GetAttribute("name");
                ConstraintDef def = new ConstraintDef(name, el.GetAttribute("field"),
                    parseType(el.GetAttribute("type"), name), el.GetAttribute("exists"));
                def.ChildrenSQL = el.GetAttribute("children");
                _constraints[name] = def;
            }
        }

        /// <summary>
        /// The constraint of the given name (any case), or null when it is not defined.
        /// </summary>
        public ConstraintDef GetConstraint(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            ConstraintDef def;
            return _constraints.TryGetValue(name.Trim(), out def) ? def : null;
        }

        private static EnumConstraintDataType parseType(string type, string name)
        {
            switch ((type ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "":
                case "text":
                    return EnumConstraintDataType.Text;
                case "int":
                    return EnumConstraintDataType.Integer;
                case "float":
                    return EnumConstraintDataType.Float;
                case "bool":
                    return EnumConstraintDataType.Boolean;
                case "datetime":
                    return EnumConstraintDataType.DateTime;
            }
            throw new FormatException("Constraint " + name + " has an unknown type '" + type + "'.");
        }
    }
}
