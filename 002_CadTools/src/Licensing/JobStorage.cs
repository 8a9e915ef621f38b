/*
 * Persists plot settings, jobs and small state files, as JSON or plain text, under one folder
 * inside the roaming application data directory. Each path property rebuilds its path on every
 * read, from ConfigDir plus a resource file name. Save methods create the folder first. Every
 * method except SaveJob catches its exceptions and falls back to w(), null or new settings; most
 * of them also log through WindowLauncher.WriteLog. SaveSettings and SaveJob sync MergeToOnePdf
 * from OutputMode before writing.
 */
using CadTools;

namespace Licensing
{
    /// <summary>
    /// A record of one batch outcome: three strings plus three counters that default to zero.
    /// </summary>
    public sealed class BatchResult
    {
        public string State { get; set; } = Resources.Strings.w();
        public string Message { get; set; } = Resources.Strings.w();
        public string At { get; set; } = Resources.Strings.w();
        public int Found { get; set; }
        public int Layouts { get; set; }
        public int Missing { get; set; }
    }
    public static class JobStorage
    {
        public static string ConfigDir => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Resources.Strings.BA());
        public static string SettingsPath => System.IO.Path.Combine(ConfigDir, Resources.Strings.Tl());
        public static string JobPath => System.IO.Path.Combine(ConfigDir, Resources.Strings.TM());
        public static string ResultPath => System.IO.Path.Combine(ConfigDir, Resources.Strings.Tm());
        public static string EnvPath => System.IO.Path.Combine(ConfigDir, Resources.Strings.TN());
        public static string ScanStatePath => System.IO.Path.Combine(ConfigDir, Resources.Strings.Tn());
        public static string ResultSeenPath => System.IO.Path.Combine(ConfigDir, Resources.Strings.TO());
        public static string DropPath => System.IO.Path.Combine(ConfigDir, Resources.Strings.To());
        /// <summary>
        /// These aliases return the same resource strings that OutputModes compares against, so
        /// values set through them survive NormalizeMode. ScaleCustom and ScaleFit are dropdown
        /// labels rather than stored codes, so they must go through ScaleFromDisplay before being
        /// stored in ScaleMode.
        /// </summary>
        public static string OutputSingle => Resources.Strings.sO();
        public static string OutputPerDwg => Resources.Strings.sr();
        public static string OutputMerge => Resources.Strings.so();
        public static string OrientLandscape => Resources.Strings.Landscape;
        public static string OrientPortrait => Resources.Strings.Portrait;
        public static string ScaleCustom => Resources.Strings.sU();
        public static string ScaleFit => Resources.Strings.st();

        /// <summary>
        /// A missing file or any read error yields w(), and nothing is logged.
        /// </summary>
        public static string LoadResultSeen()
        {
            try { return System.IO.File.Exists(ResultSeenPath) ? System.IO.File.ReadAllText(ResultSeenPath) : Resources.Strings.w(); }
            catch { return Resources.Strings.w(); }
        }

        public static void SaveResultSeen(string content)
        {
            try { System.IO.Directory.CreateDirectory(ConfigDir); System.IO.File.WriteAllText(ResultSeenPath, content); }
            catch (System.Exception e) { WindowLauncher.WriteLog(Resources.Strings.TP() + e.Message); }
        }

        /// <summary>
        /// A generic writer for any path. Unlike SaveSettings, it does not call SyncMergeFlag, and
        /// it creates ConfigDir even when the path points to another folder.
        /// </summary>
        public static void SaveJson<T>(string path, T value)
        {
            try { System.IO.Directory.CreateDirectory(ConfigDir); System.IO.File.WriteAllText(path, JsonHelper.Serialize(value)); }
            catch (System.Exception ex) { WindowLauncher.WriteLog(Resources.Strings.Tp() + System.IO.Path.GetFileName(path) + Resources.Strings.TQ() + ex.Message); }
        }

        /// <summary>
        /// Returns null for a missing file, for any read or parse exception, and whenever
        /// JsonHelper itself returns null, so callers must handle null.
        /// </summary>
        public static T LoadJson<T>(string path) where T : class
        {
            try { return System.IO.File.Exists(path) ? JsonHelper.Deserialize<T>(System.IO.File.ReadAllText(path)) : null; }
            catch (System.Exception ex) { WindowLauncher.WriteLog(Resources.Strings.Tq() + System.IO.Path.GetFileName(path) + Resources.Strings.TQ() + ex.Message); return null; }
        }

        public static PlotSettings2 LoadSettings()
        {
            try
            {
                if (System.IO.File.Exists(SettingsPath))
                {
                    var settings = JsonHelper.Deserialize<PlotSettings2>(System.IO.File.ReadAllText(SettingsPath)) ?? new PlotSettings2();
                    // If OutputMode is blank, the mode is derived from the stored flag: true gives
                    // so() and false gives sO(). Otherwise OutputMode takes precedence and the
                    // flag is rewritten from it, so a file with OutputMode so() and the flag false
                    // loads with the flag true.
                    if (string.IsNullOrWhiteSpace(settings.OutputMode)) settings.OutputMode = settings.MergeToOnePdf ? Resources.Strings.so() : Resources.Strings.sO();
                    else settings.SyncMergeFlag();
                    return settings;
                }
            }
            catch (System.Exception e) { WindowLauncher.WriteLog(Resources.Strings.TR() + e.Message); }
            // Reached when the file is missing or when reading or parsing threw.
            return new PlotSettings2();
        }

        public static void SaveSettings(PlotSettings2 settings)
        {
            try
            {
                // Syncing before serializing makes the saved flag match OutputMode. This also
                // changes the caller's object.
                settings.SyncMergeFlag();
                System.IO.Directory.CreateDirectory(ConfigDir);
                System.IO.File.WriteAllText(SettingsPath, JsonHelper.Serialize(settings));
            }
            catch (System.Exception e) { WindowLauncher.WriteLog(Resources.Strings.Tr() + e.Message); }
        }

        /// <summary>
        /// There is no try/catch here, so directory or write failures propagate to the caller.
        /// </summary>
        public static void SaveJob(PlotJob job)
        {
            job.Settings.SyncMergeFlag();
            System.IO.Directory.CreateDirectory(ConfigDir);
            System.IO.File.WriteAllText(JobPath, JsonHelper.Serialize(job));
        }

        public static PlotJob LoadJob()
        {
            try
            {
                // A missing file, a null deserialization result and an exception all return null,
                // but each path logs a distinct message.
                if (!System.IO.File.Exists(JobPath)) { WindowLauncher.WriteLog(Resources.Strings.TS() + JobPath); return null; }
                PlotJob job = JsonHelper.Deserialize<PlotJob>(System.IO.File.ReadAllText(JobPath));
                if (job == null) WindowLauncher.WriteLog(Resources.Strings.Ts());
                return job;
            }
            catch (System.Exception e) { WindowLauncher.WriteLog(Resources.Strings.TT() + e.Message); return null; }
        }
    }
    /// <summary>
    /// Holds mutable counters and lists for one run as public fields. Both lists are created up
    /// front, so entries can be added without null checks.
    /// </summary>
    public sealed class RunProgress
    {
        public int SheetCount;
        public int Ok;
        public System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> ProducedFiles = new System.Collections.Generic.List<string>();
        public string Log = Resources.Strings.w();
    }
}
