namespace RenmeLin.Models
{
    /// <summary>
    /// Values are implicit from 0 upward, Connected being 0; inserting or reordering members shifts
    /// the numbers of those that follow.
    /// </summary>
    public enum VPNStatus : int
    {
        Connected,
        None,
        Connecting,
        Reconnecting,
        Disconnecting,
        Configuring,
        AuthFailure,
        Error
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
        Exclusion,
        Off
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
