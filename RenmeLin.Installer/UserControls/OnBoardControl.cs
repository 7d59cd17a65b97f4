using System;
using System.Windows.Controls;

namespace RenmeLin.Installer.UserControls {
    /// <summary>
    /// Base for wizard screens. Subclasses call RaiseNextPressed or RaiseBackPressed, and listeners
    /// always receive this control as the sender.
    /// </summary>
    public class OnBoardControl: UserControl {

        // Next pressed event
        public delegate void NextPressed(object sender, EventArgs e);
        public event NextPressed OnNextPressed;

        // The function can see whether anybody is listening to the event and, if so, fire it.
        protected void RaiseNextPressed(EventArgs e) {
            // If there is at least one method registered on this event.
            if (OnNextPressed != null) {
                // We'll invoke it with some data.
                OnNextPressed(this, e);
            }
        }

        protected void RaiseNextPressed() {
            RaiseNextPressed(EventArgs.Empty);
        }

        // Back pressed event
        public delegate void BackPressed(object sender, EventArgs e);
        public event BackPressed OnBackPressed;

        // The function can see whether anybody is listening to the event and, if so, fire it.
        protected void RaiseBackPressed(EventArgs e) {
            // If there is at least one method registered on this event.
            if (OnBackPressed != null) {
                // We'll invoke it with some data.
                OnBackPressed(this, e);
            }
        }

        protected void RaiseBackPressed() {
            RaiseBackPressed(EventArgs.Empty);
        }

        /// <summary>
        /// Empty by default, so screens with nothing to do after an animation need not override it.
        /// </summary>
        public virtual void AnimationCompleted(bool visible) {}
    }
}
