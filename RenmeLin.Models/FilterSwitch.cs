/*
 * JSON shape pairing a global switch with the FilterSet of individual switches under the "filters"
 * key.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace RenmeLin.Models
{
    [JsonObject]
    [KnownType(typeof(FilterSet))]
    public class FilterSwitch
    {
        [JsonProperty("globalSwitch")]
        public bool GlobalSwitch { get; set; }

        [JsonProperty("filters")]
        public FilterSet Filters { get; set; }
    }
}
