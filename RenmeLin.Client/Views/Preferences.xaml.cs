/*
 * Code-behind for the preferences window, whose settings live in a PreferencesViewModel set as its
 * DataContext. Pressing Enter in an add-domain box pushes the typed text into the view model and
 * runs the matching add command. String messages from the default messenger scroll the matching
 * list to its end and select its last entry. The close button saves the preferences before
 * closing, the account and upgrade buttons fetch a token with the stored credentials and open a
 * web page with it, and the remaining handlers open fixed help pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenmeLin.Api;
using RenmeLin.Common;
using RenmeLin.Client.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for Preferences.xaml
    /// </summary>
    public partial class PreferencesWindow : Window
    {
        public PreferencesWindow()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += PreferencesWindow_MouseLeftButtonDown;
            this.Loaded += PreferencesWindow_Loaded;
        }

        public void ShowIntelli() 
        {
            this.Show();
            // Selects the second tab after the window has been shown.
            tabControlPref.SelectedIndex = 1;
        }

        private void PreferencesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<string>(this, (param) =>
            {
                switch (param)
                {
                    case "PREF_CURRENT_DOMAIN_SCROLL":
                        // BeginInvoke defers the scroll until queued dispatcher work, such as
                        // displaying a newly added item, has run. With 5 items the selection
                        // becomes index 4; with an empty list it becomes -1, which selects
                        // nothing.
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            scrollDomains.ScrollToEnd();
                            lstDomains.SelectedIndex = lstDomains.Items.Count - 1;
                        }));
                        break;
                    case "PREF_CURRENT_DOMAIN_EX_SCROLL":
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            scrollExcludeDomains.ScrollToEnd();
                            lstExcludeDomains.SelectedIndex = lstExcludeDomains.Items.Count - 1;
                        }));
                        break;
                    default:
                        break;
                }
            });
        }

        void PreferencesWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Call Save prefs within view model
            PreferencesViewModel pref = DataContext as PreferencesViewModel;
            // If the DataContext is not a PreferencesViewModel, nothing is saved, but the window
            // still closes.
            if (pref != null)
            {
                pref.SavePreferences();
            }
            this.Close();
        }

        private void ManageAccountClick(object sender, EventArgs e)
        {
            RenmeLinClient client = new RenmeLinClient();
            // Credentials come from Utils.SafeRestore under fixed keys, and the continuation runs
            // when the request task finishes, not during the click.
            client.GetDeepLinkToken(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS")).ContinueWith(task =>
            {
                // A faulted request, a null result or an empty token opens no page, and nothing is
                // shown to the user.
                if (task.Exception == null)
                {
                    if (task.Result != null)
                    {
                        var token = task.Result.Result.ToString();
                        if (token != String.Empty)
                        {
                            // open website
                            Utils.LaunchBrowser(String.Format(Utils.GetBaseWebsite() + "account?token={0}", token));
                        }
                    }
                }
            });
        }

        private void UpgradeClick(object sender, RoutedEventArgs e)
        {
            RenmeLinClient client = new RenmeLinClient();
            // Same token request as ManageAccountClick; only the page that opens differs.
            client.GetDeepLinkToken(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS")).ContinueWith(task =>
            {
                if (task.Exception == null)
                {
                    if (task.Result != null)
                    {
                        var token = task.Result.Result.ToString();
                        if (token != String.Empty)
                        {
                            Utils.LaunchBrowser(String.Format(Utils.GetBaseWebsite() + "account/change.html?token={0}", token));
                        }
                    }
                }
            });
        }

        private void AddDomain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                PreferencesViewModel pref = DataContext as PreferencesViewModel;
                if (pref != null)
                {
                    // A TextBox Text binding normally updates its source only on lost focus, so
                    // the typed text is pushed to the view model here before the command reads it.
                    var binding = (sender as FrameworkElement).GetBindingExpression(TextBox.TextProperty);
                    if (binding != null)
                    {
                        binding.UpdateSource();
                    }
                    // The command gets null, so the text reaches the view model only through the
                    // binding updated above.
                    pref.AddDomainCommand.Execute(null);
                }
            }
        }

        private void AddExcludeDomain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                PreferencesViewModel pref = DataContext as PreferencesViewModel;
                if (pref != null)
                {
                    var binding = (sender as FrameworkElement).GetBindingExpression(TextBox.TextProperty);
                    if (binding != null)
                    {
                        binding.UpdateSource();
                    }
                    // Same sequence as AddDomain_KeyDown, applied to the exclusion list.
                    pref.AddExcludeDomainCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// This handler and those below it only open fixed pages through Utils.LaunchBrowser and
        /// change no window state.
        /// </summary>
        private void OnIntelliInfoClick(object sender, RoutedEventArgs e)
        {
            Utils.LaunchBrowser("https://www.vpnapp.example/company/intellibear/");
        }

        private void OnIntelliNotSupportedClick(object sender, RoutedEventArgs e)
        {
            Utils.LaunchBrowser("http://help.vpnapp.example/customer/portal/articles/1491256");
        }

        private void OnTcpInfoClick(object sender, RoutedEventArgs e)
        {
            Utils.LaunchBrowser("http://help.vpnapp.example/customer/portal/articles/1490779");
        }

        private void OnVigilantNotSupportedInfo(object sender, RoutedEventArgs e)
        {
            Utils.LaunchBrowser("http://help.vpnapp.example/customer/portal/articles/1507627");
        }

        private void OnVigilantInfo(object sender, RoutedEventArgs e)
        {
            Utils.LaunchBrowser("https://vpnapp.example/privacy/vigilant");
        }
    }
}
