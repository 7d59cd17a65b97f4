// Stand-in for the Managed Wifi API (namespace NativeWifi, ManagedWifi.dll), which is not served:
// the members the client's Wi-Fi monitor calls, for a machine without wireless devices, so
// WlanClient.Interfaces is empty and no notification is ever raised.
namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            Connected
        }

        public enum WlanNotificationCodeAcm
        {
            ConnectionComplete
        }

        public struct WlanNotificationData
        {
            public int NotificationCode;
        }

        public struct WlanConnectionNotificationData
        {
        }

        public struct WlanSecurityAttributes
        {
            public bool securityEnabled;
        }

        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public string profileName;
            public WlanSecurityAttributes wlanSecurityAttributes;
        }
    }

    public class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }

        public class WlanInterface
        {
            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            public Wlan.WlanConnectionAttributes CurrentConnection { get; private set; }

            private WlanInterface()
            {
            }
        }
    }
}
