/*
 * Builds the device id by joining the processor id, board serial and BIOS serial read over WMI.
 * When all three are empty it uses the machine name instead, and it hashes the result with
 * SHA-256. The uppercase hex digest is cached in _value for the rest of the process.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace RenmeLin.Common
{
    /// <summary>
    /// Stable machine identifier sent as deviceId, computed once per process from the hardware ids.
    /// </summary>
    public static class FingerPrint
    {
        private static string _value;

        public static string Value()
        {
            if (_value == null)
            {
                string ids = Read("Win32_Processor", "ProcessorId") + Read("Win32_BaseBoard", "SerialNumber") + Read("Win32_BIOS", "SerialNumber");
                if (string.IsNullOrEmpty(ids))
                {
                    ids = Environment.MachineName;
                }
                using (var sha = SHA256.Create())
                {
                    // BitConverter gives "AB-CD-..." pairs; removing the dashes leaves 64 hex
                    // characters for the 32-byte hash.
                    _value = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ids))).Replace("-", "");
                }
            }
            return _value;
        }

        private static string Read(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        var value = item[property];
                        if (value != null)
                        {
                            // Only the first instance with a non-null value counts, trimmed of
                            // surrounding spaces.
                            return value.ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No WMI: the machine name stands in.
            }
            // Empty comes back when there is no instance, when every value is null or when the
            // query fails, so the joined string is never null.
            return string.Empty;
        }
    }
}
