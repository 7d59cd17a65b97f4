/*
 * Three event-argument types, each holding one value set once in its constructor: a VPNStatus, an
 * internal step that is either AUTH or CONFIG, or a VPNServer. The setters are private, so
 * handlers can read the value but cannot replace it.
 */
using System;
using RenmeLin.Models;

namespace RenmeLin.VPN.Arguments
{
    public class VPNEventArgs : EventArgs
    {
        public VPNStatus State { get; private set; }

        public VPNEventArgs(VPNStatus state)
        {
            State = state;
        }
    }

    public class VPNInternalEventArgs : EventArgs
    {
        public enum VPNInternalStatus
        {
            AUTH,
            CONFIG
        }

        public VPNInternalStatus State { get; private set; }

        public VPNInternalEventArgs(VPNInternalStatus state)
        {
            State = state;
        }
    }

    public class VPNServerEventArgs : EventArgs
    {
        public VPNServer Server { get; private set; }

        public VPNServerEventArgs(VPNServer server)
        {
            Server = server;
        }
    }
}
