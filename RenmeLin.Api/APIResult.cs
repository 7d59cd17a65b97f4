namespace RenmeLin.Api
{
    /// <summary>
    /// The Result of the API's answers, compared by name.
    /// </summary>
    public enum APIResult
    {
        PASS,
        FAILURE
    }
}
