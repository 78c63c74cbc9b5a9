namespace Quaretix.InShop.GlobalConstants
{
    /// <summary>
    /// Positions a page template can fill; template entries name them by key (case-insensitive),
    /// e.g. "mainbar", "layout", "json", "part1".
    /// </summary>
    public enum TemplatePosition
    {
        /// <summary>The page layout (frame) template.</summary>
        Layout,
        /// <summary>The main content area.</summary>
        MAINBAR,
        /// <summary>The main content area, second-generation templates.</summary>
        mainbar_v2,
        /// <summary>The first part of a page rendered in parts.</summary>
        Part1,
        /// <summary>A data (JSON) template.</summary>
        Json
    }
}
