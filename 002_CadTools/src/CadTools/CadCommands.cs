/*
 * Registers AutoCAD commands that open windows, dialogs or an export. Every command except the
 * license one acts only when AppInfo.RequireAutoCad returns true. A static constructor calls
 * AssemblyLoader.Install once, before any command body on this class runs.
 */
using Autodesk.AutoCAD.Runtime;
using Licensing;

namespace CadTools
{
    public class CadCommands
    {
        /// <summary>
        /// The runtime runs this once, before the class is first used, so Install always comes
        /// before every command handler below.
        /// </summary>
        static CadCommands()
        {
            AssemblyLoader.Install();
        }

        /// <summary>
        /// XN, XNTOOL and XNGUI behave identically: each opens the main window when the AutoCAD
        /// check passes.
        /// </summary>
        [CommandMethod("XN")]
        public void RunMain()
        {
            if (AppInfo.RequireAutoCad())
            {
                WindowLauncher.ShowMainWindow();
            }
        }

        [CommandMethod("XNTOOL")]
        public void RunTool()
        {
            if (AppInfo.RequireAutoCad())
            {
                WindowLauncher.ShowMainWindow();
            }
        }

        [CommandMethod("XNGUI")]
        public void RunGui()
        {
            if (AppInfo.RequireAutoCad())
            {
                WindowLauncher.ShowMainWindow();
            }
        }

        /// <summary>
        /// Unlike the other commands, this one skips the RequireAutoCad check and always logs, then
        /// opens the license dialog.
        /// </summary>
        [CommandMethod("XN_LICENSE")]
        public void ShowLicense()
        {
            WindowLauncher.WriteLog(Resources.Strings.LicenseCommand());
            AppRuntime.ShowLicenseDialog();
        }

        [CommandMethod("XN_PANELCFG")]
        public void ExportPanelConfig()
        {
            WindowLauncher.WriteLog(Resources.Strings.PanelConfigCommand());
            if (AppInfo.RequireAutoCad())
            {
                RenraVia.PanelConfig.ExportInteractive(null);
            }
        }

        [CommandMethod("XN_PANELSETTINGS")]
        public void OpenPanelSettings()
        {
            WindowLauncher.WriteLog(Resources.Strings.PanelSettingsCommand());
            if (AppInfo.RequireAutoCad())
            {
                // Load runs on every invocation, before the settings window is shown.
                RenraVia.PanelUi.Load();
                SettingsWindow.Show(null);
            }
        }

        [CommandMethod("XN_HKTEST")]
        public void ShowHotkeyTest()
        {
            WindowLauncher.WriteLog(Resources.Strings.HotkeyTestCommand());
            if (AppInfo.RequireAutoCad())
            {
                WindowLauncher.ShowHotkeyWindow();
            }
        }
    }
}
