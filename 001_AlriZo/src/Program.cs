using System;
using System.Windows.Forms;

namespace AlriZo
{
    internal static class Program
    {
        /// <summary>
        /// Command line:
        ///   --uninstall               open the uninstall dialog instead of the installer
        ///   --install-dir "&lt;dir&gt;"     folder to install to or remove (the form written into UninstallString)
        ///   --reg-root "&lt;key&gt;"        AutoCAD product key to use instead of scanning HKCU; may repeat
        ///   --year &lt;yyyy&gt;             AutoCAD year for the --reg-root keys
        ///   --skip-cad-check          do not refuse while acad.exe is running
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            StartOptions options = Parse(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form form;
            try
            {
                form = options.Uninstall ? (Form)new UninstallForm(options) : new InstallerForm(options);
            }
            catch (ArgumentException ex)
            {
                // A bad --reg-root: RegPath.Parse's message is written for the user.
                MessageBox.Show(ex.Message, "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(form);
        }

        /// <summary>
        /// Unknown arguments are ignored. Without --install-dir the folder of the registered install
        /// is used, then the default folder.
        /// </summary>
        internal static StartOptions Parse(string[] args)
        {
            StartOptions options = new StartOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // The value of an option is the next argument, if there is one.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    options.Uninstall = true;
                }
                else if (string.Equals(arg, "--skip-cad-check", StringComparison.OrdinalIgnoreCase))
                {
                    options.SkipCadCheck = true;
                }
                else if (string.Equals(arg, "--install-dir", StringComparison.OrdinalIgnoreCase) && value != null)
                {
                    options.InstallDir = value;
                    i++;
                }
                else if (string.Equals(arg, "--reg-root", StringComparison.OrdinalIgnoreCase) && value != null)
                {
                    options.RegRoots.Add(value);
                    i++;
                }
                else if (string.Equals(arg, "--year", StringComparison.OrdinalIgnoreCase) && value != null)
                {
                    int year;
                    if (int.TryParse(value, out year)) options.OverrideYear = year;
                    i++;
                }
            }

            if (string.IsNullOrWhiteSpace(options.InstallDir))
                options.InstallDir = InstallEngine.ReadInstalledLocation() ?? AppInfo.DefaultInstallDir;
            return options;
        }
    }
}
