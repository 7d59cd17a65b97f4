namespace RenmeLin.Common
{
    /// <summary>
    /// UI test scenarios chosen with "-uitest [name or number]".
    /// </summary>
    public enum UITestMode
    {
        OAuth,
        INTELLIBEAR_NOT_SUPPORTED
    }
}
