namespace Licensing
{
    /// <summary>
    /// Only a public key is kept here, which can check signatures but cannot create them.
    /// </summary>
    internal static class LicenseSigningKeys
    {
        // 开发者公钥（P-256，base64 DER SubjectPublicKeyInfo）。
        public const string PublicKeyBase64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEogUV3psmixdU9+/83rCBOuXtHtq6BGNMBlWrhVqp6eJkcUMX+mnwD3IJYn0njlO0nPI3yyseymGdceUgW1Ps6Q==";
    }

    /// <summary>License 验证结果码。</summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Ok is explicitly zero, so a default or uninitialized status reads as success.
        /// </summary>
        Ok = 0,
        /// <summary>
        /// The remaining members number upward from one in declaration order, so reordering them
        /// changes their numeric values.
        /// </summary>
        Empty,
        BadFormat,
        BadSignature,
        MachineMismatch,
        Expired
    }
}
