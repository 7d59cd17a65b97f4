/*
 * Data-contract bundle of the force-TCP flag, the current VPNStatus and the selected server.
 */
using System.Runtime.Serialization;

namespace RenmeLin.Models
{
    [DataContract]
    public class VPNState
    {
        [DataMember]
        public bool IsForceTcp { get; set; }

        [DataMember]
        public VPNStatus CurrentStatus { get; set; }

        [DataMember]
        public VPNServer SelectedServer { get; set; }
    }
}
