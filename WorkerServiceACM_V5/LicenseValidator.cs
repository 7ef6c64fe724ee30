using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace WorkerServiceACM_V5
{
    /// <summary>
    /// Checks a licence for this device. Shared by the service and the licence window, so it uses
    /// BouncyCastle, which both targets (net48 has no ImportSubjectPublicKeyInfo) can load.
    /// </summary>
    public static class LicenseValidator
    {
        /// <summary>
        /// True only when licenseSignature is a PKCS#1 v1.5 RSA signature over the SHA-256 hash of
        /// the licence text's UTF-8 bytes, made with the key of publicKey (Base64 DER
        /// SubjectPublicKeyInfo), and the licence text names deviceId. A malformed key or
        /// signature throws.
        /// </summary>
        public static bool ValidateLicense(string licenseData, string licenseSignature, string publicKey, string deviceId)
        {
            AsymmetricKeyParameter key = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(false, key);
            byte[] licenseDataBytes = Encoding.UTF8.GetBytes(licenseData);
            signer.BlockUpdate(licenseDataBytes, 0, licenseDataBytes.Length);
            return signer.VerifySignature(Convert.FromBase64String(licenseSignature)) && licenseData.Contains(deviceId);
        }
    }
}
