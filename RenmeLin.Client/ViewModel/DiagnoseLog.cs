/*
 * Holds one piece of diagnostic text in a settable Text property.
 */
namespace RenmeLin.Client.ViewModel
{
    public class DiagnoseLog
    {
        public string Text { get; set; }

        public DiagnoseLog(string text)
        {
            this.Text = text;
        }
    }
}
