/*
 * Deserialization target for a JSON object whose "ips" array fills the IPs list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenmeLin.Models
{
    [JsonObject]
    public class ApiConfig
    {
        [JsonProperty(PropertyName = "ips")]
        public List<string> IPs { get; set; }
    }
}
