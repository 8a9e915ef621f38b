using System;
using System.IO;
using System.Linq;
using CadTools;
using Licensing;
using Xunit;

public class BatchPlotTests
{
    // JobStorage and the log live under ApplicationData, which on Linux is $XDG_CONFIG_HOME.
    static readonly string Root = Path.Combine(Path.GetTempPath(), "bp-tests-" + Guid.NewGuid().ToString("N"));
    static BatchPlotTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));

    [Fact]
    public void JobStorage_SettingsAndJob_KeepModeAndMergeFlagInStep()
    {
        Assert.StartsWith(Root, JobStorage.ConfigDir);
        Directory.CreateDirectory(JobStorage.ConfigDir);
        // No OutputMode: the mode comes from the flag. With a mode, the flag follows the mode.
        File.WriteAllText(JobStorage.SettingsPath, "{\"OutputMode\":null,\"MergeToOnePdf\":true}");
        Assert.Equal(JobStorage.OutputMerge, JobStorage.LoadSettings().Mode);
        File.WriteAllText(JobStorage.SettingsPath, "{\"OutputMode\":\"" + JobStorage.OutputPerDwg + "\",\"MergeToOnePdf\":true}");
        Assert.False(JobStorage.LoadSettings().MergeToOnePdf);

        var s = new PlotSettings2 { OutputMode = JobStorage.OutputMerge, ScaleMm = 2.5 };
        JobStorage.SaveSettings(s);
        var back = JobStorage.LoadSettings();
        Assert.True(back.MergeToOnePdf);
        Assert.Equal(2.5, back.ScaleMm);
        Assert.False(back.HasPick);

        s.OutputMode = "bogus";
        JobStorage.SaveJob(new PlotJob { Settings = s, Sheets = { new SheetEntry { DwgPath = "a.dwg", Layout = "L", Band = 1 } } });
        var job = JobStorage.LoadJob();
        Assert.Equal(JobStorage.OutputSingle, job.Settings.Mode);
        Assert.False(job.Settings.MergeToOnePdf);
        Assert.Equal(("a.dwg", 0), (job.Sheets.Single().DwgPath, job.Sheets[0].Band));
    }
}
