using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenmeLin.Client.ViewModel;
using RenmeLin.Common;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for TwitterWindow.xaml
    /// This window is responsible to perform the Twitter workflow
    /// </summary>
    public partial class TwitterWindow : Window
    {
        // Have the user confirmed tweeting
        public bool HasConfirmed { get; set; }

        // The app round image counter on Tweet window
        private int animationTwitterCounter = 1;

        // The VM hosting Twitter Commands and View Data
        private TwitterViewModel viewModel;

        // The audio player that plays on the "tweet" button
        private MediaPlayer player;

        public TwitterWindow()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += TwitterWindow_MouseLeftButtonDown;
            this.Loaded += this.TwitterWindow_Loaded;
            Closed += (s, e) => Messenger.Default.Unregister(this);
        }

        /// <summary>
        /// Load the app icon
        /// hook up to the view model
        /// Register to the launch browser message
        /// Creates the MediaPlayer instance
        /// </summary>
        private void TwitterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing icon is only logged; the rest of the setup still runs.
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/RenmeLin.Client;component/Assets/EvdaLix_App_Icon_off.ico", UriKind.Absolute));
            }
            catch (Exception)
            {
                Logger.Log("couldn't set TB icon on OnBoarding", Logger.LogType.Error);
            }

            viewModel = this.DataContext as TwitterViewModel;
            // The constructor already subscribed this handler, so removing it first leaves a
            // single drag handler.
            this.MouseLeftButtonDown -= TwitterWindow_MouseLeftButtonDown;
            this.MouseLeftButtonDown += TwitterWindow_MouseLeftButtonDown;

            // Registered once: a second Loaded replaces the earlier registration.
            Messenger.Default.Unregister<string>(this);
            Messenger.Default.Register<string>(this, (param) =>
            {
                if (param == "MESS_TWITTER_LAUNCHBROWSER")
                {
                    // Set before closing so the code that opened the window can tell a confirmed
                    // tweet from a plain close.
                    this.HasConfirmed = true;
                    var locator = App.Current.Resources["Locator"] as ViewModelLocator;
                    // The browser opens only when a registered user is known, but the window
                    // closes either way.
                    if (locator.MainViewModel != null && locator.MainViewModel.RegisteredUser != null)
                    {
                        string url = locator.MainViewModel.RegisteredUser.TemplateTweet;
                        Utils.LaunchBrowser("https://twitter.com/intent/tweet?source=webclient&text=" + url);
                    }
                    // The message may arrive off the UI thread, so the close is sent to the
                    // dispatcher.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this.Close();
                    });
                }
            });

            // The player is created once and reused if Loaded fires again. OnTweetNow depends on
            // it existing and on the file opened here.
            if (this.player == null)
            {
                player = new MediaPlayer();
            }
            player.Open(new Uri(Utils.GetAppDirectory() + "/Assets/Sounds/slap.wav", UriKind.Absolute));
        }

        private void player_MediaFailed(object sender, ExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Start the hook up animation
        /// </summary>
        private void LaunchTwitterAnimation()
        {
            DispatcherTimer aTimer = new DispatcherTimer();
            // 120 ms per animation frame.
            aTimer.Interval = new TimeSpan(0, 0, 0, 0, 120);

            aTimer.Tick += new EventHandler(timer_Tick);
            aTimer.Start();
        }

        /// <summary>
        /// Change the image based on the counter
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // The counter starts at 1, so successive ticks show frames 2, 3 and 4. After the third
            // tick, about 360 ms, the timer stops and the confirmation view replaces the tweet
            // view. A timer started by a second press stops at its first tick past that.
            animationTwitterCounter++;
            imgTwitter.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("../Assets/tweet_window_graphic_" + (animationTwitterCounter % 5) + ".png", UriKind.Relative));

            if (animationTwitterCounter >= 4)
            {
                ((DispatcherTimer)sender).Stop();
                SwapViews(gridTweet, gridConfirmation);
            }
        }

        // events

        private void TwitterWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// On Tweet now, animate and play the sound
        /// </summary>
        private void OnTweetNow(object sender, EventArgs e)
        {
            // Animation and sound start together; the sound was loaded in Loaded.
            this.LaunchTwitterAnimation();
            this.player.Play();
        }

        /// <summary>
        /// On Confirm Tweet, call the Confirm Tweet command on the VM with the given Twitter ID
        /// </summary>
        private void OnConfirmTweet(object sender, EventArgs e)
        {
            // The confirm command runs only once a Twitter ID has been entered.
            if (!String.IsNullOrEmpty(txtTwitterID.Text))
            {
                viewModel.ConfirmTweetCommand.Execute(null);
            }
        }

        private void SwapBackViews(Grid currentView, Grid previousView)
        {
            Storyboard sb = this.Resources["StoryboardBack"] as Storyboard;
            // These indices must match the animation order in the StoryboardBack resource:
            // children 0, 1 and 4 target the view coming back, and 2 and 3 the view leaving.
            sb.Children[0].SetValue(Storyboard.TargetProperty, previousView);
            sb.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            sb.Children[2].SetValue(Storyboard.TargetProperty, currentView);
            sb.Children[3].SetValue(Storyboard.TargetProperty, currentView);
            sb.Children[4].SetValue(Storyboard.TargetProperty, previousView);
            sb.Begin();
        }

        private void SwapViews(Grid previousView, Grid nextView)
        {
            Storyboard sb = this.Resources["StoryboardNext"] as Storyboard;
            // These indices must match the order in StoryboardNext: children 0, 3 and 4 target the
            // incoming view, and 1 and 2 the outgoing one.
            sb.Children[0].SetValue(Storyboard.TargetProperty, nextView);
            sb.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            sb.Children[2].SetValue(Storyboard.TargetProperty, previousView);
            sb.Children[3].SetValue(Storyboard.TargetProperty, nextView);
            sb.Children[4].SetValue(Storyboard.TargetProperty, nextView);
            sb.Begin();
        }
    }
}
