/*
 * Holds a snapshot of firewall settings for the domain, private and public profiles: whether each
 * is enabled, whether it blocks all inbound traffic, and its default inbound and outbound values
 * as integers.
 */
using System.Collections.Generic;

namespace RenmeLin.Common
{
    public class FirewallBackup
    {
        public bool DomainEnabled { get; set; }
        public bool PrivateEnabled { get; set; }
        public bool PublicEnabled { get; set; }

        public bool BlockAllInboundDomain { get; set; }
        public bool BlockAllInboundPrivate { get; set; }
        public bool BlockAllInboundPublic { get; set; }

        public int DefaultInboundDomain { get; set; }
        public int DefaultInboundPrivate { get; set; }
        public int DefaultInboundPublic { get; set; }

        public int DefaultOutboundDomain { get; set; }
        public int DefaultOutboundPrivate { get; set; }
        public int DefaultOutboundPublic { get; set; }

        /// <summary>
        /// Starts as an empty HashSet, so duplicate entries collapse.
        /// </summary>
        public ICollection<string> EnabledRules { get; set; } = new HashSet<string>();
    }
}
