/*
 * Drives InstallEngine end to end against scratch registry keys and temporary folders. The
 * constructor lays out a fake payload with two flavours under a per-instance temp root, each test
 * optionally adds an AutoCAD product key, then calls DetectAutoCad, Install or Uninstall and
 * checks files, registry values, TRUSTEDPATHS and leftover sibling folders. Dispose deletes the
 * registry subtrees, the licence file and the temp root that any test may have touched, so each
 * test starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

// Installs and uninstalls share the uninstall entry, the uninstaller copy and the licence path.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriZo.Tests
{
    /// <summary>
    /// Runs installs and uninstalls through InstallEngine the way the forms call it.
    /// test.runsettings points HOME at /tmp/alrizo-tests/home, so Mono's registry and the app
    /// folders used here are scratch ones.
    /// </summary>
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// Root that the registry scan looks under; tests create product keys beneath it and
        /// DetectAutoCad(null, null) is expected to find them.
        /// </summary>
        private const string AcadKey = @"Software\Autodesk\AutoCAD";
        private readonly InstallEngine _engine = new InstallEngine();
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own random root for the
        /// payload and install folders.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "alrizo-" + Guid.NewGuid().ToString("N"));
        private readonly string _payload;
        private readonly string _installDir;

        public InstallerTests()
        {
            // Stops before any registry write unless the home folder resolves inside the scratch
            // tree, so a misconfigured run cannot alter a real profile.
            Assert.Contains("alrizo-tests", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            _payload = Path.Combine(_dir, "files");
            _installDir = Path.Combine(_dir, "app");
            foreach (string flavor in new[] { "net48", "net8" })
            {
                string lisp = Path.Combine(_payload, flavor, "lisp");
                Directory.CreateDirectory(lisp);
                // The installer's own exe carries major version 86, as RenraVia.dll must.
                string dll = Path.Combine(_payload, flavor, "RenraVia.dll");
                // Pads the copy to at least 60000 bytes; a copy that is already larger keeps its
                // length because SetLength receives the maximum.
                File.Copy(typeof(InstallEngine).Assembly.Location, dll);
                using (var s = File.OpenWrite(dll)) s.SetLength(Math.Max(s.Length, 60000));
                File.WriteAllBytes(Path.Combine(_payload, flavor, "iTextSharp.LGPLv2.Core.dll"), new byte[10000]);
                File.WriteAllText(Path.Combine(_payload, flavor, "quotes.txt"), "q");
                // The two VLX files get different byte contents, so their hashes differ and a
                // manifest line cannot match the wrong file.
                File.WriteAllBytes(Path.Combine(lisp, "renravia.vlx"), Enumerable.Repeat((byte)1, 1000).ToArray());
                File.WriteAllBytes(Path.Combine(lisp, "linout.vlx"), Enumerable.Repeat((byte)2, 1000).ToArray());
                WriteManifest(lisp, "renravia.vlx", "linout.vlx");
            }
        }

        public void Dispose()
        {
            // Passing false makes a missing subtree a no-op, so Dispose also works after tests
            // that never created these keys.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Autodesk", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AlriZoTests", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenraVia", false);
            // The licence path lies outside the temp root, so it has to be removed on its own.
            if (File.Exists(AppInfo.LicensePath)) File.Delete(AppInfo.LicensePath);
            Directory.Delete(_dir, true);
        }

        private static void WriteManifest(string lisp, params string[] names)
        {
            // One line per name, in the order given: the lowercase hex SHA-256, a space, an
            // asterisk, then the file name; the bad-payload tests break this layout on purpose.
            File.WriteAllLines(Path.Combine(lisp, "renravia.sha256"), names.Select(n =>
            {
                using (var sha = SHA256.Create())
                    return string.Concat(sha.ComputeHash(File.ReadAllBytes(Path.Combine(lisp, n))).Select(b => b.ToString("x2"))) + " *" + n;
            }));
        }

        /// <summary>An AutoCAD 2024 product key as AutoCAD leaves it in HKCU, with one profile.</summary>
        private static string MakeAcadKey(string trustedPaths)
        {
            // Returns a path relative to HKCU; the single unnamed profile's Variables key carries
            // the TRUSTEDPATHS value the install edits.
            string product = AcadKey + @"\R24.3\ACAD-7101:804";
            using (var vars = Registry.CurrentUser.CreateSubKey(product + @"\Profiles\<<Unnamed Profile>>\Variables"))
                vars.SetValue("TRUSTEDPATHS", trustedPaths);
            return product;
        }

        private static string TrustedPaths(string product)
        {
            using (var vars = Registry.CurrentUser.OpenSubKey(product + @"\Profiles\<<Unnamed Profile>>\Variables"))
                return (string)vars.GetValue("TRUSTEDPATHS");
        }

        /// <summary>
        /// Without explicit targets, the registry scan supplies them; tests pass their own list to
        /// aim the install at a root that fails.
        /// </summary>
        private InstallResult Install(List<CadTarget> targets = null)
        {
            return _engine.Install(new InstallRequest
            {
                InstallDir = _installDir,
                PayloadDir = _payload,
                Targets = targets ?? _engine.DetectAutoCad(null, null),
                SkipCadCheck = true
            }, null);
        }

        /// <summary>Staged, backup or failed copies left beside the install folder.</summary>
        private string[] Leftovers()
        {
            // The install folder itself is named "app", so only siblings whose names begin with
            // "app." count as leftovers.
            return Directory.GetDirectories(_dir).Where(d => Path.GetFileName(d).StartsWith("app.")).ToArray();
        }

        [Fact]
        public void DetectsOverrideRoots()
        {
            // The blank entry yields no target and the "HKCU:" form comes back as "HKCU\"; with
            // the year forced to 2024 the flavour is net48 and the product is the last key
            // segment.
            var targets = _engine.DetectAutoCad(new[] { " ", @"HKCU:\Software\AlriZoTests\ACAD-9" }, 2024);
            var t = Assert.Single(targets);
            Assert.Equal(@"HKCU\Software\AlriZoTests\ACAD-9", t.RootText);
            Assert.Equal("ACAD-9", t.Product);
            Assert.Equal("net48", t.Flavor);
        }

        [Fact]
        public void DetectsScannedRegistry()
        {
            // Besides the R24.3 key, this adds R23.0\ACAD-1, the unknown release R99.9 and a
            // non-ACAD product; only the first two should come back, as 2020 then 2024.
            MakeAcadKey(string.Empty);
            foreach (string key in new[] { @"R23.0\ACAD-1", @"R99.9\ACAD-2", @"R25.0\OTHER-3" })
                Registry.CurrentUser.CreateSubKey(AcadKey + "\\" + key).Close();

            var targets = _engine.DetectAutoCad(null, null);
            Assert.Equal(new[] { 2020, 2024 }, targets.Select(t => t.Year));
            Assert.Equal(new[] { "net48", "net48" }, targets.Select(t => t.Flavor));
        }

        [Fact]
        public void InstallCopiesVerifiesAndRegisters()
        {
            string product = MakeAcadKey(@"C:\keep;");

            InstallResult result = Install();

            Assert.True(result.Success, string.Join("\n", result.Details));
            Assert.True(File.Exists(Path.Combine(_installDir, "net8", "lisp", "linout.vlx")));
            using (var app = Registry.CurrentUser.OpenSubKey(product + @"\Applications\RenraVia"))
                Assert.Equal(Path.Combine(_installDir, "net48", "RenraVia.dll"), app.GetValue("LOADER"));
            // The existing "C:\keep;" stays first, followed by the net48 folder and a separator.
            Assert.StartsWith(@"C:\keep;" + Path.Combine(_installDir, "net48") + ";", TrustedPaths(product));
            Assert.Equal(_installDir, InstallEngine.ReadInstalledLocation());
            Assert.True(File.Exists(AppInfo.UninstallerPath));
            Assert.Empty(Leftovers());
        }

        [Fact]
        public void InstallsBuiltPayload()
        {
            // The installer's build lays the plug-in's payload out beside AlriZo.exe:
            // 001_AlriZo/bin/<configuration>/net48/files, as this test runs from tests/AlriZo.Tests/bin/<configuration>/net48.
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // For a run from bin/Debug/net48 this gives "Debug"; the five ".." steps climb from
            // net48 to the repository root.
            string config = Path.GetFileName(Path.GetDirectoryName(bin));
            string payload = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "..", "001_AlriZo", "bin", config, "net48", "files"));
            string product = MakeAcadKey(string.Empty);

            InstallResult result = _engine.Install(new InstallRequest
            {
                InstallDir = _installDir,
                PayloadDir = payload,
                Targets = _engine.DetectAutoCad(null, null),
                SkipCadCheck = true
            }, null);

            // Passes only when the other project's build has already produced its files folder.
            Assert.True(result.Success, result.Message + "\n" + string.Join("\n", result.Details));
            Assert.True(File.Exists(Path.Combine(_installDir, "net8", "iTextSharp.LGPLv2.Core.dll")));
            using (var app = Registry.CurrentUser.OpenSubKey(product + @"\Applications\RenraVia"))
                Assert.Equal(Path.Combine(_installDir, "net48", "RenraVia.dll"), app.GetValue("LOADER"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallFromUninstallString(bool deleteLicense)
        {
            string product = MakeAcadKey(@"C:\keep;");
            Assert.True(Install().Success);
            // A licence file exists before uninstall, so the deleteLicense flag alone decides
            // whether it survives.
            Directory.CreateDirectory(Path.GetDirectoryName(AppInfo.LicensePath));
            File.WriteAllText(AppInfo.LicensePath, "placeholder");

            // Split the entry's command line the way a shell does: quoted parts stay whole.
            string command;
            using (var entry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenraVia"))
                command = (string)entry.GetValue("UninstallString");
            string[] args = command.Split('"')
                .SelectMany((part, i) => i % 2 == 1 ? new[] { part } : part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Skip(1).ToArray();
            // Parsing the stored command checks that the uninstall entry itself carries the
            // install folder, registry roots and year needed below.
            StartOptions options = Program.Parse(args);
            Assert.True(options.Uninstall);

            InstallResult result = _engine.Uninstall(new InstallRequest
            {
                InstallDir = options.InstallDir,
                DeleteLicense = deleteLicense,
                Targets = _engine.DetectAutoCad(options.RegRoots, options.OverrideYear),
                SkipCadCheck = true
            }, null);

            Assert.True(result.Success, string.Join("\n", result.Details));
            Assert.False(Directory.Exists(_installDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(product + @"\Applications\RenraVia"));
            // The trailing empty field goes away along with the install's own path, leaving only
            // the user's entry.
            Assert.Equal(@"C:\keep", TrustedPaths(product));
            Assert.Null(InstallEngine.ReadInstalledLocation());
            Assert.Equal(!deleteLicense, File.Exists(AppInfo.LicensePath));
        }

        /// <summary>
        /// Accepts the "HKCU:" drive form, surrounding quotes, long hive names and doubled
        /// backslashes, always printing the short hive name with single separators.
        /// </summary>
        [Theory]
        [InlineData(@"HKCU:\Software\A", @"HKCU\Software\A")]
        [InlineData(@"""HKEY_CURRENT_USER\Software\A\B""", @"HKCU\Software\A\B")]
        [InlineData(@"HKLM\Software\A", @"HKLM\Software\A")]
        [InlineData(@"HKEY_LOCAL_MACHINE\\Software\A", @"HKLM\Software\A")]
        public void RegPathParses(string text, string expected)
        {
            Assert.Equal(expected, RegPath.Parse(text).ToString());
        }

        /// <summary>
        /// Rejects a blank string, the HKCR hive and a hive given with no subkey, with or without a
        /// separator.
        /// </summary>
        [Theory]
        [InlineData(" ")]
        [InlineData(@"HKCR\Software\A")]
        [InlineData("HKLM:")]
        [InlineData(@"HKEY_CURRENT_USER\")]
        public void RegPathRejects(string text)
        {
            Assert.Throws<ArgumentException>(() => RegPath.Parse(text));
        }

        [Theory]
        [InlineData("hash", "VLX")]
        [InlineData("entry", "linout.vlx")]
        [InlineData("format", "格式")]
        [InlineData("path", "异常路径")]
        [InlineData("lsp", "extra.lsp")]
        [InlineData("itext", "iTextSharp.LGPLv2.Core.dll")]
        public void InstallRejectsBadPayload(string fault, string expected)
        {
            MakeAcadKey(string.Empty);
            string lisp = Path.Combine(_payload, "net8", "lisp");
            string manifest = Path.Combine(lisp, "renravia.sha256");
            // hash rewrites a VLX after the manifest was written; entry lists only renravia.vlx;
            // format adds a line without a 64-digit digest; path adds a digest for a name that
            // climbs out of the folder; lsp adds an unlisted file; itext removes a required DLL.
            if (fault == "hash") File.WriteAllText(Path.Combine(lisp, "renravia.vlx"), new string('x', 1000));
            if (fault == "entry") WriteManifest(lisp, "renravia.vlx");
            if (fault == "format") File.AppendAllText(manifest, "abc renravia.vlx\n");
            if (fault == "path") File.AppendAllText(manifest, new string('0', 64) + " ../x.vlx\n");
            if (fault == "lsp") File.WriteAllText(Path.Combine(lisp, "extra.lsp"), "(princ)");
            if (fault == "itext") File.Delete(Path.Combine(_payload, "net48", "iTextSharp.LGPLv2.Core.dll"));

            InstallResult result = Install();

            Assert.False(result.Success);
            Assert.Contains(expected, result.Message);
            // A rejected payload must leave neither the install folder nor any staged copy behind.
            Assert.False(Directory.Exists(_installDir));
            Assert.Empty(Leftovers());
        }

        [Fact]
        public void InstallRollsBackWhenLateStepFails()
        {
            MakeAcadKey(string.Empty);
            Assert.True(Install().Success);
            // This marker belongs to the first install; seeing it afterwards shows the failed
            // second install put the old folder back.
            File.WriteAllText(Path.Combine(_installDir, "old.txt"), "old");
            // A key name longer than the registry allows fails the AutoCAD step, after the swap.
            var bad = _engine.DetectAutoCad(new[] { @"HKCU\Software\AlriZoTests\" + new string('a', 300) }, null);

            InstallResult result = Install(bad);

            Assert.False(result.Success);
            // The first detail names the step that failed.
            Assert.Contains("WriteAutoCadRegistry", result.Details[0]);
            Assert.True(File.Exists(Path.Combine(_installDir, "old.txt")));
            Assert.Empty(Leftovers());
        }

        [Fact]
        public void TrustedPathsAddedOnceAndOnlyOwnRemoved()
        {
            string net8 = Path.Combine(_installDir, "net8");
            // The existing entry differs from the net8 folder only by a leading space, upper case
            // and a trailing backslash, followed by two empty fields.
            string product = MakeAcadKey(@"C:\keep; " + net8.ToUpperInvariant() + @"\;;");

            Assert.True(Install().Success);
            string[] added = TrustedPaths(product).Split(';');
            // Five fields, with the second being the trimmed upper-case entry, show the existing
            // entry was recognised and the net8 folder was not added again.
            Assert.Equal(5, added.Length);
            Assert.Equal(net8.ToUpperInvariant() + @"\", added[1]);

            Assert.True(_engine.Uninstall(new InstallRequest { InstallDir = _installDir, Targets = _engine.DetectAutoCad(null, null), SkipCadCheck = true }, null).Success);
            // Uninstall removes both of its own folders, including the upper-case entry it did not
            // add, and leaves only the user's path.
            Assert.Equal(@"C:\keep", TrustedPaths(product));
        }
    }
}
