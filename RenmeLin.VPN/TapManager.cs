using System.Linq;
using System.Net.NetworkInformation;

namespace RenmeLin.VPN
{
    /// <summary>
    /// The TAP adapter: the network connection whose name starts with ADAPTER_NAME_START.
    /// </summary>
    public static class TapManager
    {
        public const string ADAPTER_NAME_START = "tap-tb-0901";

        public static string TapName
        {
            get { return GetNodeName(); }
        }

        /// <summary>
        /// The installed adapter's name, empty when there is none.
        /// </summary>
        public static string GetNodeName()
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => a.Name.StartsWith(ADAPTER_NAME_START));
            return adapter == null ? string.Empty : adapter.Name;
        }
    }
}
