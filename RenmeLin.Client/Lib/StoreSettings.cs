/*
 * Names the keys for stored client settings: credentials, countries, notifications, startup,
 * device id, network, privacy, vigilant mode, update version, a TCP option and Wi-Fi auto-connect.
 * Data is found by the string values, not the constant names, and two of the values use a
 * different prefix.
 */
namespace RenmeLin.Client.Lib
{
    public class StoreSettings
    {
        public const string ISO_USER = "STORE_USER";
        public const string ISO_PASS = "STORE_PASS";
        public const string ISO_COUNTRIES = "STORE_COUNTRIES";
        public const string ISO_SELECTED_COUNTRY = "STORE_SELECTED_COUNTRY";
        public const string ISO_DESKTOP_NOTIF = "STORE_DESKTOP_NOTIF";
        public const string ISO_STARTUP= "ISO_STARTUP";
        public const string ISO_DEVICEID= "STORE_DEVICEID";
        public const string ISO_NETWORK = "STORE_NETWORK";
        public const string ISO_PRIVACY_OPEN = "STORE_PRIVACY_OPEN";
        public const string ISO_VIGILANT_MODE = "STORE_VIGILANT_MODE";
        public const string ISO_LAST_UPDATE_VERSION = "STORE_LAST_UPDATE_VERSION";
        public const string ISO_INTELLIBEAR = "STORE_INTELLIBEAR";
        public const string ISO_FORCE_TCP = "ISO_FORCE_TCP";
        public const string ISO_WIFI_AUTO_CONNECT = "STORE_WIFI_AUTO_CONNECT";
    }
}
