namespace RenmeLin.Client.Lib
{
    /// <summary>
    /// State of the connection switch as the main screen shows it.
    /// </summary>
    public enum ClientStatus
    {
        Disconnected,
        CheckingDriver,
        Registering,
        Connecting,
        Connected,
        ChangingCountry,
        OutOfData,
        TimeOutConnecting,
        EmailUnverified,
        NoInternetConnection
    }
}
