/*
 * Holds the data types passed around the install flow. RegPath turns registry path text into a
 * hive and subkey and opens the matching base key. CadTarget derives the build flavour a detected
 * entry needs from its year. The other classes carry the request, the outcome and progress
 * reports.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace AlriZo
{
    internal sealed class RegPath
    {
        public RegistryHive Hive;
        public string SubKey;

        public static RegPath Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("注册表路径为空。");
            string rest = text.Trim().Trim('"');
            RegistryHive hive;
            // Accepts short and long prefixes in any case, after trimming whitespace and
            // surrounding quotes. For example, "HKLM:\Software\X" takes Substring(5), which leaves
            // "\Software\X", and the TrimStart below turns that into "Software\X".
            if (rest.StartsWith("HKCU:", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
            {
                hive = RegistryHive.CurrentUser;
                rest = rest.Substring(5);
            }
            else if (rest.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase))
            {
                hive = RegistryHive.CurrentUser;
                // This removes the name but not the backslash after it, which the TrimStart below
                // drops.
                rest = rest.Substring("HKEY_CURRENT_USER".Length);
            }
            else if (rest.StartsWith("HKLM:", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
            {
                hive = RegistryHive.LocalMachine;
                rest = rest.Substring(5);
            }
            else if (rest.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
            {
                hive = RegistryHive.LocalMachine;
                rest = rest.Substring("HKEY_LOCAL_MACHINE".Length);
            }
            else
            {
                // Any other hive or form is rejected.
                throw new ArgumentException("注册表路径必须以 HKCU 或 HKLM 开头：" + text);
            }
            rest = rest.TrimStart('\\');
            // A bare prefix such as "HKCU\" has no subkey left after trimming.
            if (rest.Length == 0) throw new ArgumentException("注册表路径不完整：" + text);
            return new RegPath { Hive = hive, SubKey = rest };
        }

        public RegistryKey OpenBaseKey()
        {
            // LocalMachine is opened in the 64-bit view, so a 32-bit process reads the native keys
            // rather than the redirected WOW6432Node ones.
            RegistryView view = Hive == RegistryHive.LocalMachine ? RegistryView.Registry64 : RegistryView.Default;
            return RegistryKey.OpenBaseKey(Hive, view);
        }

        public override string ToString()
        {
            // This always emits the short backslash form, which Parse accepts.
            return (Hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM") + "\\" + SubKey;
        }
    }

    internal sealed class CadTarget
    {
        public RegPath Root;
        public string Release;
        public string Product;
        public int Year;

        public string Flavor
        {
            // Year 2025 or later maps to "net8" and anything earlier to "net48". AssemblyLabel
            // compares against this string.
            get { return Year >= 2025 ? "net8" : "net48"; }
        }

        public string AssemblyLabel
        {
            get { return Flavor == "net8" ? "net8（2025+）" : "net48（2020–2024）"; }
        }

        public string Name
        {
            get
            {
                // Without a release, only the year is shown and Product is ignored.
                if (string.IsNullOrEmpty(Release)) return string.Format("AutoCAD {0}", Year);
                return string.Format("AutoCAD {0}（{1} / {2}）", Year, Release, Product);
            }
        }

        public string RootText
        {
            // Returns an empty string rather than null when Root is unset.
            get { return Root != null ? Root.ToString() : string.Empty; }
        }
    }

    internal sealed class InstallRequest
    {
        public string InstallDir;
        public string PayloadDir;
        public bool DeleteLicense;
        public List<CadTarget> Targets = new List<CadTarget>();
        public bool SkipCadCheck;
    }

    internal sealed class InstallResult
    {
        public bool Success;
        public string Message;
        public readonly List<string> Details = new List<string>();
    }

    internal sealed class ProgressReport
    {
        public int Percent;
        public string Message;
        public string Detail;

        public ProgressReport(int percent, string message, string detail)
        {
            Percent = percent;
            Message = message;
            Detail = detail;
        }
    }
}
