/*
 * Checks that LicenseValidator.ValidateLicense refuses a licence string for this device when the
 * signature is zero-filled but sized for a real RSA key.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace WorkerServiceACM_V5.Tests
{
    public class LicenseValidatorTests
    {
        [Fact]
        public void RefusesALicenceWhoseSignatureDoesNotVerify()
        {
            // A real RSA public key, taken from the system's trust store: no key pair is made.
            var roots = new X509Certificate2Collection();
            roots.ImportFromPemFile("/etc/ssl/certs/ca-certificates.crt");
            var rsa = roots.First(c => c.GetRSAPublicKey() != null).PublicKey;
            string publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            string deviceId = DeviceIdentifier.GetDeviceIdentifier();
            // KeySize / 8 gives the signature length in bytes, so a 2048-bit key yields 256 zero
            // bytes: the size is right, but the signature cannot verify.
            string signature = Convert.ToBase64String(new byte[rsa.GetRSAPublicKey()!.KeySize / 8]);

            Assert.False(LicenseValidator.ValidateLicense($"{deviceId};0250", signature, publicKey, deviceId));
        }
    }
}
