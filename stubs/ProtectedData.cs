// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the
// worker off Windows only. Unprotect hands the bytes back unchanged, so there the settings hold
// the Base64 of the password's UTF-8 text. On Windows the real package is used.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            return encryptedData;
        }
    }
}
