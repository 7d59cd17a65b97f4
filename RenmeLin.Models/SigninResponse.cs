/*
 * JSON shape of a sign-in reply: a result string, details text and a yearly price read as decimal.
 */
using Newtonsoft.Json;

namespace RenmeLin.Models
{
    [JsonObject]
    public class SigninResponse
    {
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("yearlyPrice")]
        public decimal YearlyPrice { get; set; }
    }
}
