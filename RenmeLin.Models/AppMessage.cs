/*
 * JSON shape of a message with title, body, image, button label and URL. ImageUrl and ButtonText
 * map to the keys "imgUrl" and "btnText".
 */
using Newtonsoft.Json;

namespace RenmeLin.Models
{
    [JsonObject]
    public class AppMessage
    {
        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("imgUrl")]
        public string ImageUrl { get; set; }

        [JsonProperty("btnText")]
        public string ButtonText { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
