using System;
using System.Security.Cryptography;
using System.Text;

namespace RenmeLin.Common
{
    /// <summary>
    /// DPAPI for the current user, with the user name as entropy.
    /// </summary>
    public static class ProtectedDataManager
    {
        public static byte[] Protect(string username, byte[] data)
        {
            return ProtectedData.Protect(data, Encoding.UTF8.GetBytes(username), DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Null when the data was not protected for this user.
        /// </summary>
        public static byte[] Unprotect(string username, byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(username), DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }
    }
}
