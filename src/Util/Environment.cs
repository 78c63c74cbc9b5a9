using System;
using System.IO;

namespace Quaretix.Util
{
    /// <summary>
    /// Facts about the platform the application runs on.
    /// </summary>
    public static class Environment
    {
        /// <summary>True on Unix-like systems (paths use '/').</summary>
        public static bool IsUnix
        {
            get { return Path.DirectorySeparatorChar == '/'; }
        }

        /// <summary>
        /// Path with Windows separators turned into the platform's ('\' into '/' on Unix).
        /// </summary>
        public static string ToPlatformPath(string path)
        {
            if (path == null || !IsUnix)
                return path;
            return path.Replace('\\', '/');
        }
    }
}
