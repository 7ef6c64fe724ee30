using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WinFormsService2
{
    /// <summary>
    /// Keeps the login password in a file beside the program, protected for the current user.
    /// </summary>
    internal static class SecurityHelper
    {
        private static readonly string PasswordFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "password.dat");

        /// <summary>
        /// The saved password, or null while none is saved.
        /// </summary>
        public static string GetPassword()
        {
            if (!File.Exists(PasswordFilePath))
            {
                return null;
            }
            byte[] decryptedBytes = ProtectedData.Unprotect(File.ReadAllBytes(PasswordFilePath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        public static void SavePassword(string password)
        {
            byte[] encryptedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(PasswordFilePath, encryptedBytes);
        }
    }
}
