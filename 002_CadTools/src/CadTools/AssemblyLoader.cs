using System;
using System.IO;
using System.Reflection;
using Strings = Resources.Strings;

namespace CadTools
{
    /// <summary>
    /// Teaches the .NET runtime to find the vectorizer assembly next to this add-in or in the
    /// known AcCore folders. Installed once; later calls do nothing.
    /// Without this, an unqualified <c>LoadFrom(name)</c> fails with <c>FileNotFoundException</c>.
    /// </summary>
    internal static class AssemblyLoader
    {
        private static bool _installed;
        private static string _found;

        public static void Install()
        {
            // The flag is set before subscribing, so repeat calls never attach the handler twice,
            // even if subscribing throws.
            if (_installed) return;
            _installed = true;
            try { AppDomain.CurrentDomain.AssemblyResolve += OnResolve; }
            catch { }
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name);
                // Returning null for every other assembly leaves them to normal probing and to
                // other resolve handlers.
                if (!string.Equals(name.Name, Strings.VECTORIZE_AI, StringComparison.OrdinalIgnoreCase))
                    return null;

                string path = FindVectorizerPath();
                return path == null ? null : Assembly.LoadFrom(path);
            }
            catch { return null; }
        }

        private static string FindVectorizerPath()
        {
            // The cached path is used only while the file still exists. Otherwise the search runs
            // again.
            if (_found != null && File.Exists(_found)) return _found;

            // Same folder as RenraVia.dll (if installer put it there)
            var here = Path.GetDirectoryName(typeof(AssemblyLoader).Assembly.Location) ?? Strings.EMPTY;
            // The add-in's own folder is checked first. The first existing match wins, and later
            // folders are not searched.
            string sameDir = Path.Combine(here, Strings.XN_TEXT_VECTORIZER_V5_1_2_DLL);
            if (File.Exists(sameDir)) { _found = sameDir; return sameDir; }

            // Known AcCore folders
            string[] acCore = { Strings.AC_CORE_DIR_PRIMARY, Strings.AC_CORE_DIR_SECONDARY };

            foreach (string root in acCore)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string dir in Directory.GetDirectories(root, Strings.XN_PANEL_V3_X))
                    {
                        string p = Path.Combine(dir, Strings.XN_TEXT_VECTORIZER_V5_1_2_DLL);
                        if (File.Exists(p)) { _found = p; return p; }
                    }
                }
                catch { }
            }

            return null;
        }
    }
}
