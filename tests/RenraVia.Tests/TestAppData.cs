using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace RenraVia.Tests
{
    /// <summary>
    /// Points roaming AppData at a fresh temp folder before any test runs, so the plug-in's files
    /// (panel_ui.json, aliases, panel config, log) stay out of the real profile. On Linux
    /// SpecialFolder.ApplicationData follows XDG_CONFIG_HOME, read at each call. Tests that use it
    /// share the "AppData" collection, so none runs while another one moves it.
    /// </summary>
    internal static class TestAppData
    {
        [ModuleInitializer]
        internal static void Init()
        {
            var dir = Path.Combine(Path.GetTempPath(), "renravia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }
}
