using System;
using System.IO;
using Microsoft.Win32;

namespace WorkerServiceACM_V5
{
    /// <summary>
    /// The id that a licence is bound to, shown as "Windows Guid" in the licence window.
    /// </summary>
    public static class DeviceIdentifier
    {
        /// <summary>
        /// On Windows the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography; elsewhere
        /// the text of /etc/machine-id.
        /// </summary>
        public static string GetDeviceIdentifier()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid")?.ToString();
                }
            }
            return File.ReadAllText("/etc/machine-id").Trim();
        }
    }
}
