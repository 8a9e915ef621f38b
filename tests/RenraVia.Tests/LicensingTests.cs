using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Xunit;

namespace RenraVia.Tests
{
    /// <summary>Refusal paths of the licence check, through the silent gate and license.key in a temporary APPDATA.</summary>
    [Collection("AppData")]
    public class LicensingTests
    {
        /// <summary>Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh folder; content null = no license.key.</summary>
        internal static string UseTempAppData(string content)
        {
            string dir = Path.Combine(Path.GetTempPath(), "renravia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "RenraVia"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Assert.StartsWith(dir, AppInfo.LicensePath);
            if (content != null) File.WriteAllText(AppInfo.LicensePath, content);
            return dir;
        }

        private static LicenseStatus Gate(string content)
        {
            UseTempAppData(content);
            Assert.False(AppInfo.Ok());
            Assert.Null(AppInfo.Info);
            return AppInfo.Status;
        }

        [Fact]
        public void NoLicenceFileIsEmpty() => Assert.Equal(LicenseStatus.Empty, Gate(null));

        [Fact]
        public void MalformedFileIsBadFormat() =>
            Assert.Equal(LicenseStatus.BadFormat, Gate("user=someone\nmachine=" + AppInfo.MachineCode + "\nexpires=next year\nsig=AAAA"));

        [Fact]
        public void FileSignedWithAnotherKeyIsBadSignature()
        {
            // A throwaway key made here: well-formed file, but not signed by the product's key.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string payload = "user=someone\nmachine=" + AppInfo.MachineCode + "\nexpires=2099-12-31";
            string sig = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
            Assert.Equal(LicenseStatus.BadSignature, Gate(payload + "\nsig=" + sig + "\n"));
        }
    }
}
