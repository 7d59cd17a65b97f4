/*
 * Observable VPN endpoint read from the JSON keys "host", "port" and "isUdp", with a country code,
 * a ping value and an Indicator state. CountryCode and Ping carry no JsonProperty, so Json.NET
 * binds them only by their own names.
 */
using Newtonsoft.Json;

namespace RenmeLin.Models
{
    public class VPNServer : ModelBase
    {
        public string CountryCode { get; set; }

        [JsonProperty("host")]
        public string Host { get; set; }

        [JsonProperty("port")]
        public string Port { get; set; }

        [JsonProperty("isUdp")]
        public bool IsUdp { get; set; }

        public long Ping { get; set; }

        public const string PropertyIndicator = "Indicator";

        /// <summary>
        /// Starts at Unknown rather than the enum's first member, Connected, so a new server does
        /// not appear connected.
        /// </summary>
        private Indicator _indicator = Indicator.Unknown;

        public Indicator Indicator
        {
            get
            {
                return _indicator;
            }
            set
            {
                if (_indicator != value)
                {
                    _indicator = value;
                    RaisePropertyChanged(PropertyIndicator);
                }
            }
        }

        public string Display
        {
            get
            {
                // Example: host "h", port "443" and IsUdp false give "IP: h - Port: 443 (TCP)".
                // Display raises no change notification of its own.
                return string.Format("IP: {0} - Port: {1} ({2})", this.Host, this.Port, this.IsUdp ? "UDP" : "TCP");
            }
        }
    }
}
