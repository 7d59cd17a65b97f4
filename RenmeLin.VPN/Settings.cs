/*
 * Provides two static parameterless checks, each of which always returns true.
 */
namespace RenmeLin.VPN
{
    public class Settings
    {
        public static bool IsTapV2()
        {
            return true;
        }

        public static bool IsVPNV2()
        {
            return true;
        }
    }
}
