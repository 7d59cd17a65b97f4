/*
 * Asks whether the user is new or returning through two radio buttons, stores the answer in IsNew
 * and raises the next event only when one of the buttons is checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for Account.xaml
    /// </summary>
    public partial class Account : OnBoardControl
    {
        /// <summary>
        /// Defaults to false; the onboarding window reads it after the next event to choose between
        /// signup and login.
        /// </summary>
        public static readonly DependencyProperty IsNewProperty =
            DependencyProperty.Register("IsNew", typeof(bool), typeof(Account), new PropertyMetadata(false));

        public bool IsNew
        {
            get { return (bool)GetValue(IsNewProperty); }
            set { SetValue(IsNewProperty, value); }
        }


        public Account()
        {
            InitializeComponent();
            Loaded += Account_Loaded;
        }

        void Account_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnNextClick(object sender, RoutedEventArgs e)
        {
            bool canContinue = true;
            // A checked signup button takes precedence over login; with neither checked no event
            // is raised, so the user stays on this view.
            if (rbSignup.IsChecked != null && rbSignup.IsChecked.Value)
                IsNew = true;
            else if (rbLogin.IsChecked != null && rbLogin.IsChecked.Value)
                IsNew = false;
            else
                canContinue = false;

            if (canContinue)
                RaiseNextPressed(e);
        }
    }
}
