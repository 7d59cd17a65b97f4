/*
 * Result of one diagnostic check: a description, the response received and whether it failed.
 * Failed defaults to false when omitted.
 */
namespace RenmeLin.Models
{
    public class DiagnoseItem
    {
        public string Description { get; set; }

        public string Response { get; set; }

        public bool Failed { get; set; }

        public DiagnoseItem(string description, string response, bool failed = false)
        {
            Description = description;
            Response = response;
            Failed = failed;
        }
    }
}
