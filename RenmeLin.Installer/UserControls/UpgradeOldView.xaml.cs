/*
 * Code-behind for a view that, once shown, fills its progress bar on a timer and then raises its
 * own Loaded event. Its close button exits the session with a user-exit result.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for UpgradeOldView.xaml
    /// </summary>
    public partial class UpgradeOldView
    {
        /// <summary>
        /// Hides the inherited FrameworkElement.Loaded event. It is raised only when the timed
        /// progress reaches 100, not when WPF loads the element.
        /// </summary>
        public new event EventHandler Loaded;

        public UpgradeOldView()
        {
            InitializeComponent();
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }

        public void Show()
        {
            Visibility = Visibility.Visible;

            // Every 100 ms the bar grows by 2.5, so from 0 it reaches 100 after 40 ticks, about
            // four seconds. Each call to Show starts another timer.
            var loadingTimer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(100)};
            loadingTimer.Tick += dt_Tick;
            loadingTimer.Start();
        }

        private void dt_Tick(object sender, EventArgs e)
        {
            // The timer stops itself before raising Loaded, so each timer raises the event once.
            if (progressBar.Value >= 100)
            {
                ((DispatcherTimer) sender).Stop();
                OnLoaded();
                return;
            }
            progressBar.Value += 2.5;
        }

        private void OnLoaded()
        {
            if (Loaded != null)
                Loaded(this, new EventArgs());
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Bootstrapper.Exit(Microsoft.Deployment.WindowsInstaller.ActionResult.UserExit);
        }
    }
}
