/*
 * Installs, verifies and removes a two-flavor AutoCAD plugin for the current user. DetectAutoCad
 * builds the CadTarget list from HKCU product keys or from override roots. Install takes that list
 * through payload checks, a copy into a uniquely named staging folder, hash and version checks, a
 * swap of staging into the install directory, and registry writes for demand loading, trusted
 * paths and the Uninstall entry. Failures after the swap roll the directory back to the previous
 * install, while Uninstall undoes the registry and file changes with most steps best-effort.
 * Progress goes out through Report as percentages with messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace AlriZo
{
    /// <summary>
    /// Has no instance fields; every method works from its arguments, the registry, the file system
    /// and AppInfo, so one instance can serve detection, install and uninstall in turn.
    /// </summary>
    internal sealed class InstallEngine
    {
        /// <summary>
        /// Per-user AutoCAD root: release subkeys such as R24.2 sit under it, and product subkeys
        /// starting with ACAD- sit under those.
        /// </summary>
        private const string AcadBaseKey = @"Software\Autodesk\AutoCAD";
        /// <summary>
        /// Per-user Uninstall entry, written by WriteUninstallEntry, read by ReadInstalledLocation
        /// and deleted by Uninstall.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenraVia";

        /// <summary>
        /// Fallback release-to-year map for ReadYear when the HKLM AcadLocation yields no year.
        /// Lookup ignores case, so r24.2 also gives 2023; an unlisted release gets 0, which
        /// DetectAutoCad then drops as below 2020.
        /// </summary>
        private static readonly Dictionary<string, int> ReleaseYears = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "R23.0", 2020 },
            { "R23.1", 2020 },
            { "R24.0", 2021 },
            { "R24.1", 2022 },
            { "R24.2", 2023 },
            { "R24.3", 2024 },
            { "R25.0", 2025 },
            { "R25.1", 2026 },
            { "R26.0", 2027 },
            { "R26.1", 2028 }
        };

        /// <summary>
        /// Returns targets sorted by year, then by Name ignoring case. If overrideRoots holds at
        /// least one non-blank entry, the registry scan is skipped and only those roots are used; a
        /// null or all-blank list falls through to the HKCU scan.
        /// </summary>
        public List<CadTarget> DetectAutoCad(IEnumerable<string> overrideRoots, int? overrideYear)
        {
            var targets = new List<CadTarget>();

            if (overrideRoots != null)
            {
                foreach (var item in overrideRoots)
                {
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    var root = RegPath.Parse(item);
                    // All override targets share one year (2025 unless overrideYear is given) and
                    // Release TEST; Product is the last subkey segment, so a root ending in
                    // \R24.2\ACAD-1234:804 gives ACAD-1234:804.
                    int year = overrideYear ?? 2025;
                    targets.Add(new CadTarget
                    {
                        Root = root,
                        Release = "TEST",
                        Product = root.SubKey.Split('\\').Last(),
                        Year = year
                    });
                }
            }

            if (targets.Count == 0)
            {
                using (var acad = Registry.CurrentUser.OpenSubKey(AcadBaseKey))
                {
                    // No AutoCAD key for this user yields an empty list, not an error.
                    if (acad == null) return targets;
                    foreach (var release in acad.GetSubKeyNames())
                    {
                        using (var releaseKey = acad.OpenSubKey(release))
                        {
                            if (releaseKey == null) continue;
                            foreach (var product in releaseKey.GetSubKeyNames())
                            {
                                // Only ACAD- product keys count; other sibling subkeys under a
                                // release are ignored.
                                if (!product.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)) continue;
                                int year = ReadYear(release, product);
                                // Releases that are not in the map and have no usable AcadLocation
                                // come back as 0 and are skipped here, as are any years before
                                // 2020.
                                if (year < 2020) continue;
                                var root = new RegPath
                                {
                                    Hive = RegistryHive.CurrentUser,
                                    SubKey = AcadBaseKey + "\\" + release + "\\" + product
                                };
                                targets.Add(new CadTarget
                                {
                                    Root = root,
                                    Release = release,
                                    Product = product,
                                    Year = year
                                });
                            }
                        }
                    }
                }
            }

            return targets.OrderBy(t => t.Year).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Starts from the map year (0 if absent), then prefers a 20xx year parsed from the
        /// machine-wide AcadLocation: a path ending in AutoCAD 2024 gives 2024 even if the map says
        /// otherwise. The 64-bit view is forced so a 32-bit process still sees the 64-bit AutoCAD
        /// keys.
        /// </summary>
        private int ReadYear(string release, string product)
        {
            int year;
            ReleaseYears.TryGetValue(release, out year);

            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(AcadBaseKey + "\\" + release + "\\" + product))
                {
                    if (key != null)
                    {
                        var location = key.GetValue("AcadLocation") as string;
                        if (!String.IsNullOrEmpty(location))
                        {
                            var m = Regex.Match(location, @"AutoCAD\s+(20\d\d)", RegexOptions.IgnoreCase);
                            int parsed;
                            if (m.Success && int.TryParse(m.Groups[1].Value, out parsed))
                                return parsed;
                        }
                    }
                }
            }
            catch { }

            // Registry errors such as denied access fall back silently to the map year.
            return year;
        }

        /// <summary>
        /// Counts live processes named acad. HasExited can throw for processes this user cannot
        /// inspect; those are skipped rather than counted, and every Process object is disposed
        /// either way.
        /// </summary>
        public int CountRunningCad()
        {
            int count = 0;
            foreach (var process in Process.GetProcessesByName("acad"))
            {
                try { if (!process.HasExited) count++; }
                catch { }
                finally { process.Dispose(); }
            }
            return count;
        }

        /// <summary>
        /// Never throws. Every failure, including a null request, is caught and returned as a
        /// failed InstallResult with a friendly message and the full exception text in Details. The
        /// steps run in a fixed order so that the old install stays intact until the new files are
        /// copied and verified, and so that the rollback knows what has already moved.
        /// </summary>
        public InstallResult Install(InstallRequest request, IProgress<ProgressReport> progress)
        {
            var result = new InstallResult();
            // These locals record how far the install got; the catch block reads them to decide
            // what to undo.
            string installDir = null;
            string stage = null;
            string oldDir = null;
            string failedDir = null;
            // Set only once staging has become installDir; before that, installDir may still hold,
            // or have just held, the previous version.
            bool movedNew = false;

            try
            {
                if (request == null) throw new ArgumentNullException("request");
                if (request.Targets == null || request.Targets.Count == 0)
                    throw new InvalidOperationException("没有检测到 AutoCAD。请先启动一次 AutoCAD 2020–2027，再回来刷新。");
                // First AutoCAD check, skipped when SkipCadCheck is set; a running acad process
                // can keep the plugin DLLs locked.
                if (!request.SkipCadCheck && CountRunningCad() > 0)
                    throw new InvalidOperationException("检测到 AutoCAD 正在运行。请先完全关闭所有 AutoCAD 窗口，再点“开始安装”。");

                // NormalizeDirectory rejects blank paths and drive roots, so installDir always has
                // a parent that can hold the sibling staging and backup folders.
                installDir = NormalizeDirectory(request.InstallDir);
                string payloadDir = NormalizeDirectory(request.PayloadDir);
                EnsurePayloadExists(payloadDir);

                Report(progress, 2, "正在检查安装环境...", installDir);
                string parent = Path.GetDirectoryName(installDir);
                if (String.IsNullOrEmpty(parent)) throw new InvalidOperationException("安装路径无效：" + installDir);
                Directory.CreateDirectory(parent);

                // Staging sits next to installDir, e.g. C:\Tools\RenraVia.new-1a2b3c4d, so the
                // later Directory.Move stays on the same volume, where it is a rename.
                stage = installDir + ".new-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                if (Directory.Exists(stage)) ClearReadOnlyAndDelete(stage);
                Directory.CreateDirectory(stage);

                CopyPayload(payloadDir, stage, progress);
                Report(progress, 66, "正在校验 VLX 完整性...", null);
                VerifyPayload(stage);
                // Checked again because the copy can take long enough for AutoCAD to be started
                // meanwhile; throwing here still leaves the old install untouched, and the catch
                // removes the staging folder.
                if (!request.SkipCadCheck && CountRunningCad() > 0)
                    throw new InvalidOperationException("安装过程中 AutoCAD 被打开了。请关闭 AutoCAD 后重新运行安装。");

                Report(progress, 73, "正在替换插件文件...", null);
                if (Directory.Exists(installDir))
                {
                    // The previous install is renamed aside with a yyyyMMddHHmmss timestamp; if
                    // that name already exists, four random hex digits are appended.
                    oldDir = installDir + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    if (Directory.Exists(oldDir)) oldDir = oldDir + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
                    Directory.Move(installDir, oldDir);
                }

                // Clearing stage right after the move tells the catch block there is no staging
                // folder left to delete.
                Directory.Move(stage, installDir);
                stage = null;
                movedNew = true;

                Report(progress, 82, "正在写入 AutoCAD 自启动项...", null);
                // A missing flavor DLL or an unwritable key throws here, which makes the catch
                // block roll back the directory swap.
                WriteAutoCadRegistry(request.Targets, installDir);

                Report(progress, 91, "正在登记卸载信息...", null);
                // The uninstaller copy must exist before the Uninstall entry that points at it is
                // written.
                string uninstaller = InstallUninstaller();
                WriteUninstallEntry(installDir, uninstaller);

                Report(progress, 97, "正在清理临时文件...", null);
                if (oldDir != null)
                {
                    // Failure to delete the backup is only reported in Details. oldDir is then
                    // nulled so a later exception cannot move the backup back over the new
                    // install.
                    if (!ClearReadOnlyAndDelete(oldDir))
                        result.Details.Add("旧版本备份未能自动删除，可手动删除：" + oldDir);
                    oldDir = null;
                }

                Report(progress, 100, "安装完成", null);
                result.Success = true;
                result.Message = "安装完成";
                result.Details.Add("插件已安装到：" + installDir);
                // Lists each target with the flavor subfolder its DLL loads from.
                foreach (var target in request.Targets)
                    result.Details.Add(target.Name + "  →  " + target.Flavor);
                result.Details.Add("请完全关闭并重新启动 AutoCAD，然后输入 XN。");
                return result;
            }
            catch (Exception ex)
            {
                // Rollback: if the new files already occupy installDir, they are renamed to a
                // .failed- folder, or deleted in place if the rename fails, so that the path is
                // free.
                if (movedNew && Directory.Exists(installDir))
                {
                    failedDir = installDir + ".failed-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    try { Directory.Move(installDir, failedDir); }
                    catch { ClearReadOnlyAndDelete(installDir); }
                }
                // The backup is restored only when installDir is now absent; if the failed copy
                // could be neither moved nor deleted, the backup stays at its .old- path.
                if (oldDir != null && Directory.Exists(oldDir) && !Directory.Exists(installDir))
                {
                    try { Directory.Move(oldDir, installDir); }
                    catch { }
                }
                // The failed copy and any leftover staging folder are deleted last, after the old
                // version is back in place.
                if (failedDir != null) ClearReadOnlyAndDelete(failedDir);
                if (stage != null) ClearReadOnlyAndDelete(stage);

                result.Success = false;
                result.Message = FriendlyError(ex);
                result.Details.Add(ex.ToString());
                // The final report goes to 100 even on failure, with the friendly message as its
                // detail.
                Report(progress, 100, "安装失败", result.Message);
                return result;
            }
        }

        /// <summary>
        /// Removes, in order: each target's Applications\RenraVia key, the install folders from
        /// every profile's TRUSTEDPATHS, the plugin folder, the Uninstall entry and, if
        /// DeleteLicense is set, the license file. Registry steps are best-effort and silent. Only
        /// a plugin folder that exists and cannot be deleted fails the call; like Install, it
        /// returns a result instead of throwing.
        /// </summary>
        public InstallResult Uninstall(InstallRequest request, IProgress<ProgressReport> progress)
        {
            var result = new InstallResult();
            try
            {
                if (request == null) throw new ArgumentNullException("request");
                if (!request.SkipCadCheck && CountRunningCad() > 0)
                    throw new InvalidOperationException("检测到 AutoCAD 正在运行。请先完全关闭所有 AutoCAD 窗口，再卸载。");

                string installDir = NormalizeDirectory(request.InstallDir);
                Report(progress, 5, "正在检查安装信息...", installDir);
                // With null Targets, only the plugin files, the Uninstall entry and the license
                // are handled.
                List<CadTarget> targets = request.Targets ?? new List<CadTarget>();

                Report(progress, 20, "正在删除 AutoCAD 自启动项...", null);
                foreach (var target in targets)
                {
                    try
                    {
                        using (var root = target.Root.OpenBaseKey())
                        {
                            // Passing false means a missing RenraVia key is not an error.
                            root.DeleteSubKeyTree(target.Root.SubKey + "\\Applications\\RenraVia", false);
                        }
                    }
                    catch { }
                }

                Report(progress, 38, "正在清理受信任路径...", null);
                // Entries are matched against the normalized installDir from this request.
                foreach (var target in targets)
                {
                    try { RemoveTrustedPaths(target, installDir); }
                    catch { }
                }

                Report(progress, 58, "正在删除插件文件...", null);
                // ClearReadOnlyAndDelete retries for about a second before this throws; a
                // directory that is already gone counts as success.
                if (Directory.Exists(installDir) && !ClearReadOnlyAndDelete(installDir))
                    throw new IOException("插件目录删除失败。请确认 AutoCAD 已完全关闭，然后重试。\r\n" + installDir);

                Report(progress, 78, "正在删除卸载登记...", null);
                // The false flag makes a missing Uninstall entry no error; other failures here are
                // ignored too.
                try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

                if (request.DeleteLicense)
                {
                    Report(progress, 88, "正在删除授权文件...", null);
                    try
                    {
                        // Failure to delete the license is only noted in Details, and the
                        // uninstall still reports success.
                        if (File.Exists(AppInfo.LicensePath)) File.Delete(AppInfo.LicensePath);
                    }
                    catch { result.Details.Add("授权文件删除失败，可手动删除：" + AppInfo.LicensePath); }
                }

                Report(progress, 100, "卸载完成", null);
                result.Success = true;
                result.Message = "卸载完成";
                result.Details.Add("插件文件和 AutoCAD 自启动项已删除。");
                result.Details.Add(request.DeleteLicense ? "授权文件已删除，下次使用需要重新激活。" : "授权文件已保留，重装后不用重新激活。");
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = FriendlyError(ex);
                result.Details.Add(ex.ToString());
                Report(progress, 100, "卸载失败", result.Message);
                return result;
            }
        }

        /// <summary>
        /// Runs before any copying, so an incomplete extraction without RenraVia.dll under both
        /// net48 and net8 fails before a staging folder is made.
        /// </summary>
        private void EnsurePayloadExists(string payloadDir)
        {
            if (!Directory.Exists(payloadDir))
                throw new InvalidOperationException("安装包不完整：缺少 files 文件夹。请把压缩包完整解压后再运行安装程序。");
            foreach (string flavor in new[] { "net48", "net8" })
            {
                string dll = Path.Combine(payloadDir, flavor, "RenraVia.dll");
                if (!File.Exists(dll))
                    throw new InvalidOperationException("安装包不完整：缺少 " + dll + "。请重新下载并完整解压。");
            }
        }

        /// <summary>
        /// Copies every file under payloadDir into stageDir with the same relative layout. Progress
        /// runs from 5 to 65 percent and is driven by bytes copied across all files, not by file
        /// count.
        /// </summary>
        private void CopyPayload(string payloadDir, string stageDir, IProgress<ProgressReport> progress)
        {
            var files = Directory.GetFiles(payloadDir, "*", SearchOption.AllDirectories).ToList();
            if (files.Count == 0) throw new InvalidOperationException("安装包不完整：files 文件夹是空的。");
            long total = 0;
            foreach (var file in files) total += Math.Max(0L, new FileInfo(file).Length);
            // Clamped to 1 so a payload made only of empty files does not divide by zero in the
            // percent formula.
            if (total <= 0) total = 1;
            long done = 0;
            int lastPercent = -1;

            // The trailing separator makes the prefix test match only inside the root. For
            // example, C:\files2\a does not pass for root C:\files\.
            string srcRoot = Path.GetFullPath(payloadDir).TrimEnd('\\') + Path.DirectorySeparatorChar;
            string dstRoot = Path.GetFullPath(stageDir).TrimEnd('\\') + Path.DirectorySeparatorChar;

            foreach (var src in files)
            {
                string full = Path.GetFullPath(src);
                if (!full.StartsWith(srcRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("安装包内容异常：" + src);

                string relative = full.Substring(srcRoot.Length);
                string dst = Path.GetFullPath(Path.Combine(stageDir, relative));
                // Both the source and the resolved destination must stay under their roots, so a
                // relative path that climbs out of stageDir throws instead of writing elsewhere.
                if (!dst.StartsWith(dstRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("安装包内容异常：" + src);
                string parent = Path.GetDirectoryName(dst);
                if (!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                using (var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        // With total 10 MB, done 5.5 MB gives 5 + 33 = 38. Only even values that
                        // differ from the last report go out, so odd values such as 35 are skipped
                        // and the copy sends at most 30 reports.
                        int percent = 5 + (int)(60.0 * done / total);
                        if (percent != lastPercent && percent % 2 == 0)
                        {
                            lastPercent = percent;
                            Report(progress, percent, "正在复制插件文件...",
                                String.Format("{0:N1} / {1:N1} MB", done / 1048576.0, total / 1048576.0));
                        }
                    }
                }
            }
            Report(progress, 65, "插件文件复制完成", null);
        }

        /// <summary>
        /// Each flavor folder needs its required files at minimum byte sizes, a RenraVia.dll whose
        /// major version equals AppInfo.Version.Major, and matching VLX hashes. The whole staging
        /// tree is then scanned for forbidden extensions. Any failure throws before the old install
        /// is touched.
        /// </summary>
        private void VerifyPayload(string stageDir)
        {
            foreach (string flavor in new[] { "net48", "net8" })
            {
                string flavorDir = Path.Combine(stageDir, flavor);
                RequireFile(flavorDir, "RenraVia.dll", 50000);
                RequireFile(flavorDir, "iTextSharp.LGPLv2.Core.dll", 10000);
                RequireFile(flavorDir, "quotes.txt", 1);
                RequireFile(Path.Combine(flavorDir, "lisp"), "renravia.vlx", 1000);
                RequireFile(Path.Combine(flavorDir, "lisp"), "linout.vlx", 1000);
                RequireFile(Path.Combine(flavorDir, "lisp"), "renravia.sha256", 10);

                var version = FileVersionInfo.GetVersionInfo(Path.Combine(flavorDir, "RenraVia.dll"));
                // Only the major part is compared: a DLL at 3.4 passes for an installer at 3.0,
                // but 2.9 fails.
                if (version.FileMajorPart != AppInfo.Version.Major)
                    throw new InvalidOperationException(String.Format("插件版本不一致：{0} 的版本是 {1}，安装程序期望 v{2}。",
                        flavor, version.FileVersion, AppInfo.Version.Major));

                VerifyManifest(Path.Combine(flavorDir, "lisp"));
            }

            // Extensions are lower-cased before the check, so RENRAVIA.LSP is rejected as well.
            string[] forbidden = { ".lsp", ".fas", ".dcl", ".pdb", ".cs", ".xaml", ".csproj", ".suo", ".user" };
            foreach (var file in Directory.GetFiles(stageDir, "*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (forbidden.Contains(ext))
                    throw new InvalidOperationException("安装包混入了外部脚本或源码：" + file);
            }
        }

        /// <summary>
        /// Reads sha256sum-style lines, hash then name, and drops a leading * from the name. Blank
        /// and # lines are skipped. A first field that is not 64 characters throws, and so does a
        /// name containing .. or a rooted name. A repeated name keeps its last hash. Only
        /// renravia.vlx and linout.vlx are hashed and compared, ignoring case.
        /// </summary>
        private void VerifyManifest(string lispDir)
        {
            string manifest = Path.Combine(lispDir, "renravia.sha256");
            var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(manifest, Encoding.UTF8))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                var parts = Regex.Split(text, @"\s+");
                if (parts.Length < 2 || parts[0].Length != 64)
                    throw new InvalidOperationException("完整性清单格式错误：" + manifest);
                string name = parts[1].TrimStart('*');
                if (name.Contains("..") || Path.IsPathRooted(name))
                    throw new InvalidOperationException("完整性清单包含异常路径：" + name);
                expected[name] = parts[0].ToLowerInvariant();
            }

            foreach (string vlx in new[] { "renravia.vlx", "linout.vlx" })
            {
                if (!expected.ContainsKey(vlx))
                    throw new InvalidOperationException("完整性清单缺少 " + vlx);
                string actual = ComputeSha256(Path.Combine(lispDir, vlx));
                if (!String.Equals(actual, expected[vlx], StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("VLX 完整性校验失败：" + vlx + "。请重新下载安装包。");
            }
        }

        /// <summary>
        /// Throws if the file is missing or smaller than minSize bytes; a file of exactly minSize
        /// passes.
        /// </summary>
        private static void RequireFile(string dir, string name, long minSize)
        {
            string path = Path.Combine(dir, name);
            if (!File.Exists(path)) throw new InvalidOperationException("安装包不完整：缺少 " + path);
            if (new FileInfo(path).Length < minSize) throw new InvalidOperationException("安装包文件异常：" + path);
        }

        /// <summary>
        /// Returns 64 lower-case hex characters, the same form as the lowered manifest values.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each target gets Applications\RenraVia under its own product key, pointing at the DLL of
        /// its flavor folder. A missing DLL throws, which rolls the install back. Trusted-path
        /// errors do not.
        /// </summary>
        private void WriteAutoCadRegistry(List<CadTarget> targets, string installDir)
        {
            foreach (var target in targets)
            {
                // Flavor names a subfolder of installDir, e.g. installDir\net8\RenraVia.dll.
                string loader = Path.Combine(installDir, target.Flavor, "RenraVia.dll");
                if (!File.Exists(loader))
                    throw new InvalidOperationException("找不到要加载的插件：" + loader);

                // CreateSubKey opens the key if it already exists, so a reinstall overwrites the
                // four values in place.
                using (var root = target.Root.OpenBaseKey())
                using (var key = root.CreateSubKey(target.Root.SubKey + "\\Applications\\RenraVia"))
                {
                    if (key == null) throw new InvalidOperationException("无法写入 AutoCAD 自启动项。");
                    // AutoCAD demand-load entry: LOADER is the DLL path, MANAGED marks a .NET
                    // assembly, and LOADCTRLS holds the load-control flags.
                    key.SetValue("LOADER", loader, RegistryValueKind.String);
                    key.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    key.SetValue("LOADCTRLS", 3, RegistryValueKind.DWord);
                    key.SetValue("DESCRIPTION", AppInfo.DisplayName + "（支持 AutoCAD 2020-2027）", RegistryValueKind.String);
                }

                try { AddTrustedPaths(target, installDir); }
                catch { }
            }
        }

        /// <summary>
        /// Adds both flavor folders and their lisp subfolders to TRUSTEDPATHS in every profile of
        /// the target. Profiles without a Variables key are skipped. The value is written back only
        /// when something was added, and existing entries keep their order.
        /// </summary>
        private void AddTrustedPaths(CadTarget target, string installDir)
        {
            string[] paths = {
                Path.Combine(installDir, "net48"),
                Path.Combine(installDir, "net8"),
                Path.Combine(installDir, "net48", "lisp"),
                Path.Combine(installDir, "net8", "lisp")
            };

            using (var root = target.Root.OpenBaseKey())
            using (var profiles = root.OpenSubKey(target.Root.SubKey + "\\Profiles"))
            {
                if (profiles == null) return;
                foreach (var profileName in profiles.GetSubKeyNames())
                {
                    using (var vars = profiles.OpenSubKey(profileName + "\\Variables", true))
                    {
                        if (vars == null) continue;
                        // A missing TRUSTEDPATHS value is treated as an empty list.
                        var list = SplitPaths(vars.GetValue("TRUSTEDPATHS") as string ?? String.Empty);
                        bool changed = false;
                        foreach (var path in paths)
                        {
                            // SamePath ignores case and trailing backslashes, so an existing
                            // C:\X\net8\ keeps C:\X\net8 from being added twice.
                            if (!list.Any(existing => SamePath(existing, path)))
                            {
                                list.Add(path);
                                changed = true;
                            }
                        }
                        if (changed)
                            vars.SetValue("TRUSTEDPATHS", String.Join(";", list), RegistryValueKind.String);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors AddTrustedPaths. It drops every entry that SamePath matches to one of the four
        /// folders, keeps all other entries, and rewrites the value only if the count changed.
        /// </summary>
        private void RemoveTrustedPaths(CadTarget target, string installDir)
        {
            string[] remove = {
                Path.Combine(installDir, "net48"),
                Path.Combine(installDir, "net8"),
                Path.Combine(installDir, "net48", "lisp"),
                Path.Combine(installDir, "net8", "lisp")
            };

            using (var root = target.Root.OpenBaseKey())
            using (var profiles = root.OpenSubKey(target.Root.SubKey + "\\Profiles"))
            {
                if (profiles == null) return;
                foreach (var profileName in profiles.GetSubKeyNames())
                {
                    using (var vars = profiles.OpenSubKey(profileName + "\\Variables", true))
                    {
                        if (vars == null) continue;
                        var list = SplitPaths(vars.GetValue("TRUSTEDPATHS") as string ?? String.Empty);
                        int before = list.Count;
                        list.RemoveAll(existing => remove.Any(path => SamePath(existing, path)));
                        if (list.Count != before)
                            vars.SetValue("TRUSTEDPATHS", String.Join(";", list), RegistryValueKind.String);
                    }
                }
            }
        }

        /// <summary>
        /// Splits on semicolons, trims, and drops blank pieces, so "a; ;b;" gives [a, b]; null
        /// gives an empty list.
        /// </summary>
        private static List<string> SplitPaths(string text)
        {
            return (text ?? String.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Null counts as empty; the comparison ignores case, surrounding whitespace and trailing
        /// backslashes.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            return String.Equals((a ?? String.Empty).Trim().TrimEnd('\\'),
                                 (b ?? String.Empty).Trim().TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Puts a copy of this assembly's file at AppInfo.UninstallerPath and returns the path the
        /// Uninstall entry should run; nothing is copied when it already runs from there. On an
        /// IOException, a second name carrying InstallerVersion in the same folder is used. Any
        /// other failure propagates and rolls back the install.
        /// </summary>
        private string InstallUninstaller()
        {
            string source = typeof(InstallEngine).Assembly.Location;
            string dir = Path.GetDirectoryName(AppInfo.UninstallerPath);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (String.Equals(source, AppInfo.UninstallerPath, StringComparison.OrdinalIgnoreCase))
                return AppInfo.UninstallerPath;
            try
            {
                File.Copy(source, AppInfo.UninstallerPath, true);
                return AppInfo.UninstallerPath;
            }
            catch (IOException)
            {
                string alt = Path.Combine(Path.GetDirectoryName(AppInfo.UninstallerPath), "宋老板工具箱-卸载-" + AppInfo.InstallerVersion + ".exe");
                File.Copy(source, alt, true);
                return alt;
            }
        }

        /// <summary>
        /// Returns InstallLocation from the per-user Uninstall entry, or null when the key or value
        /// is missing, blank or unreadable.
        /// </summary>
        public static string ReadInstalledLocation()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("InstallLocation") as string;
                        if (!String.IsNullOrWhiteSpace(value)) return value;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// EstimatedSize is in kilobytes with a floor of 1: 2,500,000 bytes gives 2441. If the file
        /// scan fails, size stays 0 and 1 is written.
        /// </summary>
        private void WriteUninstallEntry(string installDir, string uninstaller)
        {
            long size = 0;
            try
            {
                foreach (var file in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories))
                    size += new FileInfo(file).Length;
            }
            catch { }

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                if (key == null) throw new InvalidOperationException("无法写入卸载登记。");
                key.SetValue("DisplayName", AppInfo.DisplayName, RegistryValueKind.String);
                key.SetValue("DisplayVersion", AppInfo.InstallerVersion, RegistryValueKind.String);
                key.SetValue("Publisher", "galdalin", RegistryValueKind.String);
                key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                key.SetValue("DisplayIcon", "\"" + uninstaller + "\",0", RegistryValueKind.String);
                // Runs the uninstaller with --uninstall and the quoted install directory, so the
                // uninstall targets the same path that was installed.
                key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall --install-dir \"" + installDir + "\"", RegistryValueKind.String);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                key.SetValue("EstimatedSize", (int)Math.Max(1L, size / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("Comments", "AutoCAD 2020-2027 插件", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Acts only when the running executable sits in the uninstaller's folder. It writes a temp
        /// batch file, started hidden, that waits for this process to exit and deletes the
        /// executable and any alternate uninstaller copies matching the name pattern. The script
        /// then removes the folder and deletes itself through %~f0. Errors are swallowed.
        /// </summary>
        public static void ScheduleSelfDelete()
        {
            string current = Process.GetCurrentProcess().MainModule.FileName;
            string currentDir = Path.GetDirectoryName(current);
            string uninstallerDir = Path.GetDirectoryName(AppInfo.UninstallerPath);
            if (String.IsNullOrEmpty(currentDir) || String.IsNullOrEmpty(uninstallerDir) ||
                !String.Equals(currentDir.TrimEnd('\\'), uninstallerDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return;

            string script = Path.Combine(Path.GetTempPath(), "renravia-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cmd");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // ping with -n 3 waits about two seconds, giving this process time to exit and release
            // its file.
            sb.AppendLine("ping 127.0.0.1 -n 3 >nul");
            sb.AppendLine("del /f /q \"" + current + "\" 2>nul");
            sb.AppendLine("del /f /q \"" + currentDir + "\\宋老板工具箱-卸载*.exe\" 2>nul");
            // rmdir without /s fails on a non-empty folder, so other files there are left alone.
            sb.AppendLine("rmdir \"" + currentDir + "\" 2>nul");
            sb.AppendLine("del /f /q \"%~f0\" 2>nul");
            try
            {
                File.WriteAllText(script, sb.ToString(), Encoding.Default);
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch { }
        }

        /// <summary>
        /// Trims whitespace and surrounding quotes, expands environment variables, makes the path
        /// absolute and strips any trailing backslash. A bare drive root is rejected: C:\ and C:\\
        /// both throw.
        /// </summary>
        private static string NormalizeDirectory(string dir)
        {
            if (String.IsNullOrWhiteSpace(dir)) throw new InvalidOperationException("请填写安装目录。");
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir.Trim().Trim('"')));
            string root = Path.GetPathRoot(full);
            if (!String.IsNullOrEmpty(root) && String.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("不能把插件直接装到磁盘根目录。");
            return full.TrimEnd('\\');
        }

        /// <summary>
        /// Resets attributes first so read-only files do not block Directory.Delete. Up to four
        /// attempts are made, with a 250 ms pause after each failure, giving a briefly locked file
        /// about a second to close; a directory that is already missing returns true at once.
        /// </summary>
        private static bool ClearReadOnlyAndDelete(string dir)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (!Directory.Exists(dir)) return true;
                    foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                    }
                    foreach (var folder in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(folder, FileAttributes.Directory); } catch { }
                    }
                    File.SetAttributes(dir, FileAttributes.Directory);
                    Directory.Delete(dir, true);
                    return true;
                }
                catch { Thread.Sleep(250); }
            }
            // After the last attempt, success means only that the directory no longer exists.
            return !Directory.Exists(dir);
        }

        /// <summary>
        /// UnauthorizedAccessException, and any IOException whose message contains "being used",
        /// map to fixed user messages; anything else returns its own Message. The "being used" test
        /// matches only English system messages.
        /// </summary>
        private static string FriendlyError(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
                return "没有权限写入安装目录。请换一个当前用户可写的目录，或右键以管理员身份运行。";
            if (ex is IOException && ex.Message.IndexOf("being used", StringComparison.OrdinalIgnoreCase) >= 0)
                return "文件正被占用。请完全关闭 AutoCAD 后重试。";
            return ex.Message;
        }

        /// <summary>
        /// A null progress sink is allowed and simply receives no reports.
        /// </summary>
        private static void Report(IProgress<ProgressReport> progress, int percent, string message, string detail)
        {
            if (progress != null) progress.Report(new ProgressReport(percent, message, detail));
        }
    }
}
