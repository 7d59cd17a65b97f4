namespace RenmeLin.Client.ViewModel
{
    /// <summary>
    /// What the diagnose scenario is doing; Stop, the default, means no step is running.
    /// </summary>
    public enum DiagnoseStatus
    {
        Stop,
        Connecting,
        Tracing,
        Downloading,
        Completed,
        Error
    }
}
