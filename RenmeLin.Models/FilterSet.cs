/*
 * JSON shape of per-filter on/off switches, one boolean per service or ad blocking. Keys missing
 * from the JSON leave their flag at false.
 */
using Newtonsoft.Json;

namespace RenmeLin.Models
{
    [JsonObject]
    public class FilterSet
    {
        [JsonProperty("facebook")]
        public bool IsFacebook { get; set; }

        [JsonProperty("ad_block")]
        public bool IsAdBlock { get; set; }

        [JsonProperty("twitter")]
        public bool IsTwitter { get; set; }

        [JsonProperty("googleplus")]
        public bool IsGooglePlus { get; set; }

        [JsonProperty("linkedin")]
        public bool IsLinkedin { get; set; }
    }
}
