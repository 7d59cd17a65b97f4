namespace RenmeLin.Client.ViewModel
{
    /// <summary>
    /// Speed test file sizes in MB, in ascending order.
    /// </summary>
    public enum SpeedFileSize
    {
        Small = 1,
        Large = 100
    }
}
