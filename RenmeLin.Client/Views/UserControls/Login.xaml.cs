/*
 * Login step of onboarding. It raises NextPressed when LoginViewModel reports success, and when
 * the log-in fails it focuses the password box with its text selected. Its Messenger subscription
 * lasts only from Loaded to Unloaded, so a Login that has left the visual tree stops reacting. The
 * Back and Create buttons pass their clicks on to BackPressed and OnCreatePressed for the hosting
 * window.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : OnBoardControl
    {
        public event NextPressed OnCreatePressed;

        public Login()
        {
            InitializeComponent();
            this.Loaded += Login_Loaded;
            this.Unloaded += Login_Unloaded;
        }

        private void Login_Unloaded(object sender, RoutedEventArgs e)
        {
            // Dropping the string subscription here pairs with the registration made on Loaded; a
            // control that is loaded again registers anew.
            Messenger.Default.Unregister<string>(this);
        }

        /// <summary>
        /// LoginViewModel sends both messages from a background thread, to recipients of type Login.
        /// </summary>
        private void Login_Loaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<string>(this, obj =>
            {
                switch (obj)
                {
                    case "MESS_ONBOARDING_NEXT":
                        RaiseNextPressed(null);
                        break;
                    case "MESS_LOGIN_FAILED":
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            txtPassword.Focus();
                            // With all of the text selected, the user can retype the password
                            // straight away.
                            txtPassword.SelectAll();
                        });
                        break;
                }
            });
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            RaiseBackPressed(e);
        }

        private void OnCreateClick(object sender, RoutedEventArgs e)
        {
            // The event is null when no handler is attached, and the click then does nothing.
            if (OnCreatePressed != null)
                OnCreatePressed(this, e);
        }
    }
}
