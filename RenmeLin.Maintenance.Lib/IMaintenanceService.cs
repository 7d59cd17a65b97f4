/*
 * Defines the named-pipe contract between the client and the privileged maintenance service.
 * SessionMode.Required and the callback contract let the service push VPN status, byte counts and
 * default-server changes back over the same session. Those callback operations are one-way, so the
 * service does not wait on the client. A client calls Start first, because the service sends
 * events only to the callback channel that Start registers.
 */
using System.Collections.Generic;
using System.ServiceModel;
using RenmeLin.Models;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// The privileged operations of the EvdaLixMaintenance service.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IMaintenanceServiceCallback), SessionMode = SessionMode.Required)]
    public interface IMaintenanceService
    {
        /// <summary>
        /// Registers the caller's callback channel, and a later Start from another client replaces
        /// it.
        /// </summary>
        [OperationContract]
        void Start();

        /// <summary>
        /// Returns false when the proxy cannot start, and with mode Off it only stops a running
        /// proxy.
        /// </summary>
        [OperationContract]
        bool StartDnsProxy(string serverIP, string adapterName, string domainFile, DnsMode mode, DnsLog dnsLog);

        [OperationContract]
        bool StopDnsProxy();

        [OperationContract]
        bool StartProxy(string userSid, string twoLetterLang);

        [OperationContract]
        bool StopProxy();

        [OperationContract]
        bool DeviceExists();

        [OperationContract]
        bool AddTapDevices();

        [OperationContract]
        bool StartAdapter();

        [OperationContract]
        void OpenVPNForceTCP(bool force);

        [OperationContract]
        void ChangeDNSServer(string dns);

        [OperationContract]
        void OpenVPNConnect(List<VPNServer> servers, string pin, string pass, bool intellibear);

        [OperationContract]
        void OpenVPNDisconnect();

        [OperationContract]
        VPNState GetOpenVPNState();
    }

    public interface IMaintenanceServiceCallback
    {
        /// <summary>
        /// Being one-way, client-side errors are not returned to the service and do not block it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnVPNStatusChangedEvent(VPNStatus status);

        /// <summary>
        /// OpenVPN's ">BYTECOUNT:read,write" line.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnByteCountReceivedEvent(string byteCount);

        [OperationContract(IsOneWay = true)]
        void OnDefaultVPNChanged(VPNServer server);
    }
}
