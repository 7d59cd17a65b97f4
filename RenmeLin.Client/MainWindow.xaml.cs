using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using RenmeLin.Client.Lib;
using RenmeLin.Client.Ress;
using RenmeLin.Client.ViewModel;
using RenmeLin.Client.Views;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainViewModel viewModel;
        private NotificationWindow notification = new NotificationWindow();
        private ClientStatus lastStatus;

        public MainWindow()
        {
            InitializeComponent();
            // Closing this window ends the application (ShutdownMode.OnMainWindowClose).
            Application.Current.MainWindow = this;
            viewModel = (Application.Current.Resources["Locator"] as ViewModelLocator).MainViewModel;
            lastStatus = viewModel.Status;
            viewModel.PropertyChanged += viewModel_PropertyChanged;
            Loaded += MainWindow_Loaded;

            // Messages may come from background threads, so they are handled on the UI thread.
            Messenger.Default.Register<string>(this, (param) =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => OnMessage(param));
            });
            // Privacy sends how far the window grows or shrinks when a tracker list opens or closes.
            Messenger.Default.Register<double>(this, (offset) =>
            {
                Height += offset;
            });
        }

        /// <summary>
        /// Checks the tunnel until it first comes up, and looks once for an update.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateStatus();
            VPNHelper.VPNDisconnected += VPNHelper_VPNDisconnected;
            VPNHelper.StartVPNCheck();

            UpdateInfo update = await AutoUpdater.CheckForUpdate();
            if (update != null)
            {
                notification.ShowUpdateNotif(update);
            }
        }

        /// <summary>
        /// Refreshes the status, so an account made or verified in onboarding gets its servers
        /// and data.
        /// </summary>
        public void CheckStatus()
        {
            viewModel.Register();
        }

        /// <summary>
        /// The tunnel is down and the server sees no connection. With the switch on, registering
        /// again reconnects.
        /// </summary>
        private void VPNHelper_VPNDisconnected()
        {
            if (viewModel.IsFlicked)
            {
                viewModel.Register();
            }
        }

        private void OnMessage(string message)
        {
            switch (message)
            {
                case MessengerSettings.MESS_OPENLOGIN:
                    // Without a stored user, onboarding opens at its login step and returns to
                    // this window through Owner. A stored user whose log-in failed gets the login
                    // window, which sends MESS_WINDOW_SHOW on success.
                    if (Utils.SafeRestore("STORE_USER") == string.Empty)
                    {
                        new OnBoardingWindow() { Owner = this, SkipAccount = true }.Show();
                        Hide();
                    }
                    else
                    {
                        new LoginWindow() { Owner = this }.Show();
                    }
                    break;
                case MessengerSettings.MESS_WINDOW_MAXIMIZE:
                    WindowState = WindowState.Normal;
                    Show();
                    Activate();
                    break;
                case MessengerSettings.MESS_WINDOW_SHOW:
                    Show();
                    Activate();
                    break;
                case MessengerSettings.MESS_DATA_ALLOWED:
                    UpdateStatus();
                    break;
                case MessengerSettings.MESS_APP_OUTFOCUS:
                    Messenger.Default.Send(MessengerSettings.MESS_PRIVACY_CLOSE);
                    break;
                case MessengerSettings.MESS_APP_CLOSE:
                    Application.Current.Shutdown();
                    break;
            }
        }

        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == MainViewModel.PropertyStatus || e.PropertyName == MainViewModel.PropertyRegisteredUser)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(UpdateStatus);
            }
        }

        /// <summary>
        /// Each status shows the Strings key of its own name; TimeOutConnecting shows TimeOut.
        /// Entering or leaving Connected pops the notification when notifications are on.
        /// </summary>
        private void UpdateStatus()
        {
            ClientStatus status = viewModel.Status;
            txtStatus.Text = Strings.ResourceManager.GetString(status == ClientStatus.TimeOutConnecting ? "TimeOut" : status.ToString(), Strings.Culture);
            txtIntelli.Text = (status == ClientStatus.Connected && IntelliHelper.GetInstance().IntellibearSupported && IntelliHelper.GetInstance().GetMode() != DnsMode.Off) ? Strings.IntelliBearConnected : string.Empty;

            Registration user = viewModel.RegisteredUser;
            txtData.Text = (user == null) ? string.Empty
                : (user.FullVersion == "1") ? Strings.DiagnoseGoodTBDataUnlimited
                : string.Format(Strings.DiagnoseGoodTBData, user.LocalDataRemaining / (1024 * 1024));

            if ((status == ClientStatus.Connected) != (lastStatus == ClientStatus.Connected) && viewModel.IsNotifications)
            {
                notification.ShowNotif(status == ClientStatus.Connected, viewModel.AutoConnectNotification);
            }
            lastStatus = status;
        }

        /// <summary>
        /// A click is the user's toggle. The switch is then read back from IsFlicked, since the
        /// command may leave it as it was (OutOfData).
        /// </summary>
        private void OnSwitchClick(object sender, RoutedEventArgs e)
        {
            viewModel.IsManualToggle = true;
            viewModel.ToggleConnCommand.Execute(null);
            viewModel.IsManualToggle = false;
            chkSwitch.GetBindingExpression(ToggleButton.IsCheckedProperty).UpdateTarget();
        }

        /// <summary>
        /// Only a pick by the user counts; the view model re-points the selection itself when the
        /// list is rebuilt or cleared.
        /// </summary>
        private void OnCountrySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && (cbCountries.IsDropDownOpen || cbCountries.IsKeyboardFocused))
            {
                viewModel.OnSelectedCountryChanged();
            }
        }

        private void OnPrivacyClick(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsPrivacy)
                viewModel.TogglePrivacyOffCommand.Execute(null);
            else
                viewModel.TogglePrivacyOnCommand.Execute(null);
        }

        private void OnPreferencesClick(object sender, RoutedEventArgs e)
        {
            new PreferencesWindow().Show();
        }

        private void OnIntelliClick(object sender, RoutedEventArgs e)
        {
            new PreferencesWindow().ShowIntelli();
        }

        private void OnTwitterClick(object sender, RoutedEventArgs e)
        {
            new TwitterWindow().Show();
        }

        private void OnFeedbackClick(object sender, RoutedEventArgs e)
        {
            new FeedbackWindow().Show();
        }

        private void OnDiagnoseClick(object sender, RoutedEventArgs e)
        {
            new DiagnoseWindow().Show();
        }
    }
}
