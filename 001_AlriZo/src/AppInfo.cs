/*
 * Holds the installer's fixed text and derived values. Every version string comes from the
 * executing assembly's version. The install, uninstaller and licence paths are built from the
 * current user's special folders.
 */
using System;
using System.IO;
using System.Reflection;

namespace AlriZo
{
    internal static class AppInfo
    {
        public const string ProductName = "林师傅工具箱";
        public const string Publisher = "林师傅";
        public const string SupportText = "支持 AutoCAD 2020–2027";

        /// <summary>版本号来自 assembly 的 Version，作为唯一事实来源。</summary>
        public static Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public static string InstallerVersion { get { return Version.ToString(2); } }
        public static string PluginVersion { get { return "v" + Version.Major.ToString(); } }
        public static string DisplayName { get { return ProductName + " " + PluginVersion; } }

        public static string DefaultInstallDir
        {
            get
            {
                // LocalApplicationData is per user, so each Windows user gets a separate app
                // folder under RenraVia.
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(baseDir, "RenraVia", "app");
            }
        }

        public static string UninstallerPath
        {
            get
            {
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Sits in RenraVia beside the app folder rather than inside it.
                return Path.Combine(baseDir, "RenraVia", "林师傅工具箱-卸载.exe");
            }
        }

        public static string LicensePath
        {
            get
            {
                // Roaming ApplicationData, unlike the local install paths, so the licence lives
                // outside the RenraVia folder holding the app.
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(baseDir, "RenraVia", "license.key");
            }
        }
    }
}
