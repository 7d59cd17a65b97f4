/*
 * Holds one network route as four strings: IP, mask, gateway and metric.
 */
namespace RenmeLin.Common {
    public class Route {
        public string Ip { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
        public string Metric { get; set; }

        public Route() { }
    }
}
