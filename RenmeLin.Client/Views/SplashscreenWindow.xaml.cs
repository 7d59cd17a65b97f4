/*
 * Splash window that stays on top, stays out of the taskbar and binds to its own Version. Its
 * behavior is chosen once, on load. If NextWindow was set by then, a two-second timer hides the
 * splash and shows that window; otherwise the splash hides on a left mouse release.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for SplashscreenWindow.xaml
    /// </summary>
    /// NextWindow used when the app loads the splashscreen on startup
    /// If null, will hide on mouse up gesture
    public partial class SplashscreenWindow : Window
    {
        public string Version { get; set; }
        public Window NextWindow { get; set; }

        public SplashscreenWindow()
        {
            this.InitializeComponent();
            // Binding to itself lets the XAML show Version, the entry assembly's four-part version
            // such as 1.2.0.0.
            this.DataContext = this;
            this.ShowInTaskbar = false;
            this.Topmost = true;
            this.Loaded += SplashscreenWindow_Loaded;
            this.Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        /// hook the click on after load is done
        private void SplashscreenWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached so that the mode is chosen only once.
            this.Loaded -= SplashscreenWindow_Loaded;
            if (this.NextWindow != null)
            {
                DispatcherTimer aTimer = new DispatcherTimer();
                aTimer.Interval = new TimeSpan(0, 0, 2);

                aTimer.Tick += new EventHandler(timer_Tick);
                aTimer.Start();
            }
            else
            {
                this.MouseLeftButtonUp -= SplashscreenWindow_MouseLeftButtonUp;
                // Removing the handler first keeps at most one attached.
                this.MouseLeftButtonUp += SplashscreenWindow_MouseLeftButtonUp;
            }
        }

        private void SplashscreenWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Hide();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();
            // If NextWindow has been cleared in the meantime, the timer still stops and the splash
            // stays visible.
            if (this.NextWindow != null)
            {
                this.Hide();
                this.NextWindow.Show();
            }
        }
    }
}
