/*
 * JSON shape of one captured stream event, with every field held as a string. ToString renders all
 * seven fields in a fixed single-quoted layout prefixed with "data: ".
 */
using Newtonsoft.Json;

namespace RenmeLin.Models
{
    [JsonObject]
    public class StreamData
    {
        /// <summary>
        /// IgnoreAndPopulate omits a property holding its default (null for a string) when writing.
        /// When reading, it applies that default if the key is absent.
        /// </summary>
        [JsonProperty("category", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Category { get; set; }

        [JsonProperty("url", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Url { get; set; }

        [JsonProperty("referer", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Referer { get; set; }

        [JsonProperty("timestamp", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Timestamp { get; set; }

        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Type { get; set; }

        [JsonProperty("text", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Text { get; set; }

        [JsonProperty("user", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string User { get; set; }

        public override string ToString()
        {
            // Values are inserted as they are, so a quote inside a field is not escaped, and a
            // null field shows as nothing between its quotes.
            return string.Format("data: 'category':'{0}','url':'{1}','referer':'{2}','timestamp':'{3}','type':'{4}','text':'{5}','user':'{6}'", Category, Url, Referer, Timestamp, Type, Text, this.User);
        }
    }
}
