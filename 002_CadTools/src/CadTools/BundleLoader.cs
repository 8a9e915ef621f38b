using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadTools
{
    /// <summary>
    /// Runs the LISP tools: the plug-in's LISP bundles, which the installer puts in the lisp folder
    /// beside RenraVia.dll, are loaded into a document once, then the tool's command is sent.
    /// </summary>
    public static class BundleLoader
    {
        private static readonly string[] Bundles = { "renravia.vlx", "linout.vlx" };

        /// <summary>Documents the bundles have been loaded into.</summary>
        private static readonly HashSet<Document> Loaded = new HashSet<Document>();

        public static string LispDir => Path.Combine(Path.GetDirectoryName(typeof(BundleLoader).Assembly.Location), "lisp");

        /// <summary>
        /// Loads the bundles into the active document if not yet done there, then runs cmd. group
        /// is the tool's menu group, kept in the log.
        /// </summary>
        public static void LoadMenu(string group, string cmd)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            WindowLauncher.WriteLog("LISP 工具 [" + group + "] " + cmd);
            if (!Loaded.Contains(doc)) Load(doc);
            doc.SendStringToExecute(cmd + "\n", true, false, false);
        }

        /// <summary>Loads the panel's LISP into the active document again.</summary>
        public static void ReloadPanel()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null) Load(doc);
        }

        /// <summary>AutoCAD's load takes forward slashes in the path.</summary>
        private static void Load(Document doc)
        {
            foreach (var f in Bundles)
                doc.SendStringToExecute("(load \"" + Path.Combine(LispDir, f).Replace('\\', '/') + "\")\n", true, false, false);
            Loaded.Add(doc);
        }
    }
}
