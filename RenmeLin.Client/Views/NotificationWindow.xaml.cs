/*
 * Shows a small topmost notification near the bottom-right corner of the primary screen, with one
 * of three grids: connected, disconnected or update offer. ShowNotif and ShowUpdateNotif make it
 * visible, fade it in with StoryboardFadeIn and start a one-shot timer. The timer's tick plays
 * StoryboardFadeOut, and its completion hides the window and clears IsShowing. IsShowing and
 * lastConnectionState together decide whether a call shows the window anew or only refreshes the
 * grids. Clicking the window asks MainWindow to maximize, and the update button starts the process
 * at the update's local path and asks the app to close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Client;
using RenmeLin.Client.ViewModel;
using RenmeLin.Client.Ress;
using RenmeLin.Client.Lib;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using RenmeLin.Models;
using RenmeLin.VPN;
using System.Diagnostics;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        private UpdateInfo _updateInfo;
        /// <summary>
        /// Connection state last drawn into the grids. ShowNotif compares against it so an
        /// unchanged state is not redrawn.
        /// </summary>
        private bool lastConnectionState = false;
        /// <summary>
        /// One timer is reused for every show. StartTiming attaches its Tick handler and timer_Tick
        /// detaches it, so each start fires once.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// True from a show call until the fade-out completes, including during the fade-out
        /// itself.
        /// </summary>
        public bool IsShowing
        {
            get;
            private set;
        }

        public NotificationWindow()
        {
            InitializeComponent();
            Loaded += NotificationWindow_Loaded;
            MouseLeftButtonDown += NotificationWindow_MouseLeftButtonDown;
        }

        void NotificationWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The second type argument limits delivery to registered recipients of type
            // MainWindow.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<string, MainWindow>("MESS_WINDOW_MAXIMIZE");
        }

        /// <summary>
        /// Collapses both connection grids so only the update offer shows, and keeps it up 10
        /// seconds instead of the default 6. The UpdateInfo is kept for Update_Click.
        /// </summary>
        public void ShowUpdateNotif(UpdateInfo updateInfo)
        {
            _updateInfo = updateInfo;
            this.gridOn.Visibility = System.Windows.Visibility.Collapsed;
            this.gridOff.Visibility = System.Windows.Visibility.Collapsed;
            this.gridUpdate.Visibility = System.Windows.Visibility.Visible;

            this.IsShowing = true;
            this.Topmost = true;
            this.Show();
            Storyboard storyboard = this.Resources["StoryboardFadeIn"] as Storyboard;
            storyboard.Begin();
            this.StartTiming(10);
        }
        

        /// <summary>
        /// When the window is already showing, the timer is not restarted, so a refresh keeps the
        /// remaining time of the current show. Being async void, callers cannot await it.
        /// </summary>
        async public void ShowNotif(bool isConnected = false, bool autoconnect = false)
        {
            // An update offer on show is replaced by the connection grids.
            bool wasUpdate = gridUpdate.Visibility == Visibility.Visible;
            gridUpdate.Visibility = Visibility.Collapsed;
            if (!IsShowing)
            {
                // Stored on the first show and on each change, so later calls compare against the
                // state shown.
                lastConnectionState = isConnected;
                IsShowing = true;
                await ShowGrids(isConnected, autoconnect);
                
                // Shown only after the grids are filled, so the first frame already has the right
                // content.
                Show();
                this.Topmost = true;
                var storyboard = this.Resources["StoryboardFadeIn"] as Storyboard;
                storyboard.Begin();
                StartTiming();
            }
            else
            {
                // Redraws only on a change of connection state, or when the update offer was just
                // hidden, because ShowUpdateNotif had collapsed both connection grids.
                if (lastConnectionState != isConnected || wasUpdate)
                {
                    lastConnectionState = isConnected;
                    await ShowGrids(isConnected, autoconnect);
                }
            }
            
        }

        /// <summary>
        /// Builds the connected message from MainViewModel's selected country: US and GB use the
        /// BrowsingCountryThe format, other countries BrowsingCountry. With no selected country, a
        /// fixed private-browsing text shows and the image is not changed. Autoconnect overrides
        /// any text with UnsecuredNetworkConneted but keeps the image.
        /// </summary>
        async private System.Threading.Tasks.Task ShowGrids(bool isConnected = false, bool autoconnect = false)
        {
            if (isConnected)
            {
                var locator = Application.Current.Resources["Locator"] as ViewModelLocator;

                if (locator.MainViewModel.SelectedCountry != null)
                {
                    if (locator.MainViewModel.SelectedCountry.Code == "US" ||
                        locator.MainViewModel.SelectedCountry.Code == "GB")
                    {
                        txtConnectionJoke.Text = String.Format(Ress.Strings.BrowsingCountryThe, locator.MainViewModel.SelectedCountry.Name);
                    }
                    else
                    {
                        // Index -1 takes the country from the first entry of
                        // OrderedFastestServers. For a server with code DE, the text is
                        // BrowsingCountry filled with RegionInfo("DE").DisplayName. With no such
                        // server, the selected country's own name is used.
                        if (locator.MainViewModel.SelectedCountry.Index == -1)
                        {
                            txtConnectionJoke.Text = string.Empty;
                            if (locator.MainViewModel.RegisteredUser.OrderedFastestServers != null)
                            {
                                VPNServer serverLoc = locator.MainViewModel.RegisteredUser.OrderedFastestServers.FirstOrDefault<VPNServer>();
                                if (serverLoc != null)
                                {
                                    var regionInfo = new System.Globalization.RegionInfo(serverLoc.CountryCode);
                                    if (regionInfo != null)
                                    {
                                        if (serverLoc.CountryCode == "US" || serverLoc.CountryCode == "GB")
                                        {
                                            txtConnectionJoke.Text = String.Format(Ress.Strings.BrowsingCountryThe, regionInfo.DisplayName);
                                        }
                                        else
                                        {
                                            txtConnectionJoke.Text = String.Format(Ress.Strings.BrowsingCountry, regionInfo.DisplayName);
                                        }
                                    }
                                }
                            }
                            if (String.IsNullOrEmpty(txtConnectionJoke.Text))
                            {
                                txtConnectionJoke.Text = String.Format(Ress.Strings.BrowsingCountry, locator.MainViewModel.SelectedCountry.Name);
                            }
                        }
                        else
                        {
                            txtConnectionJoke.Text = String.Format(Ress.Strings.BrowsingCountry, locator.MainViewModel.SelectedCountry.Name);
                        }
                    }
                    // In every branch above, the alert image is looked up by the selected
                    // country's code.
                    Uri imgAlert = await ImageHelper.GetInstance().GetAlert(locator.MainViewModel.SelectedCountry.Code);
                    connectedImg.Source = new BitmapImage(imgAlert);
                }
                else
                {
                    txtConnectionJoke.Text = Ress.Strings.BrowsingPrivateWithTB;
                }

                if (autoconnect)
                {
                    txtConnectionJoke.Text = Ress.Strings.UnsecuredNetworkConneted;
                }
                this.gridOn.Visibility = System.Windows.Visibility.Visible;
                this.gridOff.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.gridOn.Visibility = System.Windows.Visibility.Collapsed;
                this.gridOff.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Interval is in whole seconds; the default of 6 applies to connection notices.
        /// </summary>
        private void StartTiming(int duration = 6)
        {
            timer.Interval = new TimeSpan(0, 0, duration);
            timer.Tick += timer_Tick;
            timer.Start();
        }

        private void NotificationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred to ApplicationIdle so layout has run and ActualWidth and ActualHeight are
            // known. WorkingArea is in device pixels, so TransformFromDevice converts it to WPF
            // units. At 150% scaling a 1920×1040 area becomes 1280×693.33, and a 300-wide window
            // gets Left 1280 − 300 − 30 = 950, leaving 30 units from the right and bottom edges.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate()
            {
                System.Drawing.Rectangle rect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                PresentationSource ps = PresentationSource.FromVisual(this);

                if (ps != null)
                {
                    System.Windows.Media.Matrix matrix = ps.CompositionTarget.TransformFromDevice;
                    System.Windows.Point pt = matrix.Transform(new System.Windows.Point(rect.Right, rect.Bottom));
                    this.Left = pt.X - this.ActualWidth - 30;
                    this.Top = pt.Y - this.ActualHeight - 30;
                }
            }));
        }

        /// <summary>
        /// Stops and detaches first, so the one-shot timer cannot fire again. If IsShowing is
        /// already false, nothing fades.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            timer.Tick -= timer_Tick;
            if (this.IsShowing)
            {
                Storyboard storyboard = this.Resources["StoryboardFadeOut"] as Storyboard;
                // Detaching before attaching keeps a single Completed handler across repeated
                // fade-outs.
                storyboard.Completed -= storyboard_Completed;
                storyboard.Completed += storyboard_Completed;
                storyboard.Begin();
            }
        }

        void storyboard_Completed(object sender, EventArgs e)
        {
            IsShowing = false;
            this.Hide();
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // Starts the process at the update's LocalPath with the -auto argument, then
            // broadcasts MESS_APP_CLOSE to every registered string recipient.
            Process.Start(new ProcessStartInfo(_updateInfo.LocalPath, "-auto"));
            Messenger.Default.Send("MESS_APP_CLOSE");
        }

    }
}
