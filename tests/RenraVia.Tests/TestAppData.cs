using System;
using System.IO;

namespace RenraVia.Tests
{
    /// <summary>
    /// Points roaming AppData at a temp folder, so the plug-in's files (panel_ui.json, aliases,
    /// panel config, log) stay out of the real profile. On Linux SpecialFolder.ApplicationData
    /// follows XDG_CONFIG_HOME, read at each call, and is "" when that folder is missing. Other
    /// tests move it too, so each test sets it again; tests that use it share the "AppData"
    /// collection, so none runs while another one moves it.
    /// </summary>
    internal static class TestAppData
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "renravia-tests-" + Guid.NewGuid().ToString("N"));

        internal static void Use()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        }
    }
}
