/*
 * Code-behind for the upgrading view. Once the view is loaded, it subscribes to the
 * InstallationProgress event of its Configuration data context and animates the progress bar
 * towards each reported percentage. The cancel button forwards to Configuration.Cancel.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using RenmeLin.Installer.Model;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for UpgradingView.xaml
    /// </summary>
    public partial class UpgradingView
    {
        public UpgradingView()
        {
            InitializeComponent();

            Loaded += UpgradingView_Loaded;
        }

        private void UpgradingView_Loaded(object sender, RoutedEventArgs e)
        {
            // If the data context is not a Configuration, no subscription is made and the bar
            // never moves.
            var config = DataContext as Configuration;
            if (config != null) config.InstallationProgress += vm_InstallationProgress;
        }

        private void vm_InstallationProgress(object sender, InstallationEventArgs e)
        {
            // Progress events may arrive on another thread, so the animation is started through
            // the view's dispatcher.
            Dispatcher.BeginInvoke((Action) (() =>
            {
                var anim = new DoubleAnimation(e.Percentage, e.Duration);
                // SnapshotAndReplace starts each animation from the bar's current animated value
                // and replaces the previous one.
                progressBar.BeginAnimation(RangeBase.ValueProperty, anim, HandoffBehavior.SnapshotAndReplace);
            }));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var config = DataContext as Configuration;
            if (config != null) config.Cancel();
        }
    }
}
