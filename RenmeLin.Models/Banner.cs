/*
 * JSON shape for a banner: an image URL and a click link.
 */
using Newtonsoft.Json;

namespace RenmeLin.Models
{
    [JsonObject]
    public class Banner
    {
        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        [JsonProperty("clickLink")]
        public string ClickLink { get; set; }
    }
}
