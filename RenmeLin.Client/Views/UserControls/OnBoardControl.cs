/*
 * Base class for onboarding views, giving them next and back events that subclasses raise through
 * protected helpers.
 */
using System;
using RenmeLin.Common;

namespace RenmeLin.Client.Views.UserControls
{
    public class OnBoardControl : System.Windows.Controls.UserControl
    {
        public delegate void NextPressed(object sender, EventArgs e);
        public event NextPressed OnNextPressed;
        /// <summary>
        /// Invokes the handlers only when at least one is attached and logs at debug level after
        /// they return; with no subscriber the press is dropped without logging.
        /// </summary>
        protected void RaiseNextPressed(EventArgs e)
        {
            if (OnNextPressed != null)
            {
                OnNextPressed(this, e);
                Logger.Log("OnNextPressed", Logger.LogType.Debug);
            }
        }

        public delegate void BackPressed(object sender, EventArgs e);
        public event BackPressed OnBackPressed;
        protected void RaiseBackPressed(EventArgs e)
        {
            if (OnBackPressed != null)
            {
                OnBackPressed(this, e);
                Logger.Log("OnBackPressed", Logger.LogType.Debug);
            }
        }
    }
}
