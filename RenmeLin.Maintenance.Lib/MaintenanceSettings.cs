using System.ServiceModel;
using System.ServiceModel.Channels;
using RenmeLin.VPN;

namespace RenmeLin.Maintenance
{
    public static class MaintenanceSettings
    {
        public const string ADAPTER_NAME_START = TapManager.ADAPTER_NAME_START;

        /// <summary>
        /// The binding of net.pipe://localhost/evdalix/maintenance, on the service and client sides.
        /// </summary>
        public static readonly Binding BINDING = new NetNamedPipeBinding();
    }
}
