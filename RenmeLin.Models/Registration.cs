/*
 * JSON shape of the registration reply, carrying account status, promotion text, the VPN target,
 * token and server lists. Most values arrive as strings, including flag-like fields such as
 * emailConfirmed and showFacebookIcon and the targetPort number, so callers compare or parse text.
 * Only TwitterPromoEnabled, ShowExtendedPurchase and IsYearly are real booleans.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RenmeLin.Models
{
    [JsonObject]
    public class Registration
    {
        [JsonProperty("dataAllowed")]
        public string DataAllowed { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("fullVersion")]
        public string FullVersion { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("twitterId")]
        public string TwitterId { get; set; }

        [JsonProperty("targetIp")]
        public string TargetIp { get; set; }

        [JsonProperty("targetPort")]
        public string TargetPort { get; set; }

        [JsonProperty("vpnProtocol")]
        public string VPNProtocol { get; set; }

        [JsonProperty("emailConfirmed")]
        public string EmailConfirmed { get; set; }

        [JsonProperty("emailResendLink")]
        public string EmailResendLink { get; set; }

        [JsonProperty("templateTweet")]
        public string TemplateTweet { get; set; }

        [JsonProperty("twitterPromo")]
        public string TwitterPromo { get; set; }

        [JsonProperty("twitterPromoEnabled")]
        public bool TwitterPromoEnabled { get; set; }

        [JsonProperty("currentTweet")]
        public string CurrentTweet { get; set; }

        [JsonProperty("facebookPromo")]
        public string FacebookPromo { get; set; }

        [JsonProperty("facebookPromoUrl")]
        public string FacebookPromoUrl { get; set; }

        [JsonProperty("showFacebookIcon")]
        public string ShowFacebookIcon { get; set; }

        [JsonProperty("fullRemainingTime")]
        public string FullRemainingTime { get; set; }

        [JsonProperty("showExtendedPurchase")]
        public bool ShowExtendedPurchase { get; set; }

        /// <summary>
        /// Elements are kept untyped, so Json.NET leaves each one as whatever it builds for an
        /// object value (a JToken for JSON objects). Nothing here converts them to Country.
        /// </summary>
        [JsonProperty("countryList")]
        public List<object> CountryMap { get; set; }

        [JsonProperty("isYearly")]
        public bool IsYearly { get; set; }

        [JsonProperty("vpnServers")]
        public List<VPNServer> VPNServers { get; set; }

        /// <summary>
        /// Each property name of the "fastestServers" JSON object becomes a key, mapping to its
        /// list of servers in the order received.
        /// </summary>
        [JsonProperty("fastestServers")]
        public Dictionary<string, List<VPNServer>> FastestVPNServers { get; set; }

        [JsonProperty("vpnToken")]
        public string VPNToken { get; set; }

        [JsonProperty("bannerDisplay")]
        public Banner Banner { get; set; }

        [JsonProperty("paymentStatus")]
        public string PaymentStatus { get; set; }

        /// <summary>
        /// LocalDataRemaining, Countries and OrderedFastestServers carry no JsonProperty. Under
        /// Json.NET's default opt-out mode they still bind by their own names if such keys appear,
        /// and otherwise are left for the caller to fill.
        /// </summary>
        public long LocalDataRemaining { get; set; }

        public ObservableCollection<Country> Countries { get; set; }

        public List<VPNServer> OrderedFastestServers { get; set; }
    }
}
