using System;
using System.IO;

namespace Quametec.CashAudit.Installer;

internal static class PathExtensions
{
    extension(Path)
    {
        /// <summary>
        /// .NET's Path.IsPathFullyQualified, which .NET Framework lacks: on Windows a drive letter
        /// followed by a separator, or a UNC path; elsewhere a path starting with '/'.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return path.StartsWith("/", StringComparison.Ordinal);
            if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/')) return path[1] == '\\' || path[1] == '/';
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }
    }
}
