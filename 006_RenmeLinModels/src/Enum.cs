namespace RenmeLin.Models
{
    /// <summary>
    /// Values are implicit from 0 upward, CONNECTED being 0; inserting or reordering members shifts
    /// the numbers of those that follow.
    /// </summary>
    public enum VPNStatus : int
    {
        CONNECTED,
        DISCONNECTED,
        CONNECTING,
        RECONNECTING,
        DISCONNECTING,
        WAITING,
        REAUTH,
        ERROR
    }

    public enum DnsLog : int
    {
        Error,
        Info,
        Verbose
    }

    public enum DnsMode : int
    {
        Normal,
        Inclusion,
        Exclusion
    }

    /// <summary>
    /// Unknown is 3 and is the default VPNServer uses before any status is set.
    /// </summary>
    public enum Indicator : int
    {
        Connected,
        Connecting,
        Disconnected,
        Unknown
    }
}
