using System.Windows.Controls;

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    /// This is the base for wizard pages. Pages signal Next and Back through these helpers, which
    /// do nothing when no handler is attached.
    /// </summary>
    public class OnBoardControl : UserControl
    {
        public delegate void NextPressed(object sender, System.EventArgs e);
        public event NextPressed OnNextPressed;
        protected void RaiseNextPressed(System.EventArgs e)
        {
            if (OnNextPressed != null)
            {
                OnNextPressed(this, e);
            }
        }

        public delegate void BackPressed(object sender, System.EventArgs e);
        public event BackPressed OnBackPressed;
        protected void RaiseBackPressed(System.EventArgs e)
        {
            if (OnBackPressed != null)
            {
                OnBackPressed(this, e);
            }
        }
    }
}
