using System.Collections.Generic;

namespace AlriZo
{
    /// <summary>
    /// What the command line asked for. Program.Parse fills it from the arguments; the installer
    /// also fills one for the uninstall dialog it opens.
    /// </summary>
    internal sealed class StartOptions
    {
        /// <summary>Folder to install to or uninstall from. Blank means the default folder; the
        /// uninstall dialog first tries the registered install's folder.</summary>
        public string InstallDir;
        /// <summary>Set by --uninstall, which opens UninstallForm instead of the installer.</summary>
        public bool Uninstall;
        /// <summary>AutoCAD product keys to use instead of scanning HKCU, e.g. HKCU\Software\X\ACAD-1.</summary>
        public List<string> RegRoots = new List<string>();
        /// <summary>Year given to every override root. Null lets DetectAutoCad use its default.</summary>
        public int? OverrideYear;
        /// <summary>Skips the running-AutoCAD check before install and uninstall.</summary>
        public bool SkipCadCheck;
    }
}
