/*
 * Runs the downgrade dialog window. It binds its XAML views to a new Configuration, lets the user
 * drag the window by pressing the left button anywhere on it, minimizes on one button, and ends
 * the bootstrapper with a user-exit result on close. Two helpers move between child views: each
 * points the five animations of a storyboard resource at the outgoing and incoming views, starts
 * it, and records the incoming view in currentControl.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RenmeLin.Installer.Model;
using ActionResult = Microsoft.Deployment.WindowsInstaller.ActionResult;

namespace RenmeLin.Installer
{
    /// <summary>
    /// This window is a pop up dialog when installing EvdaLix and detects a higher version
    /// already installed.
    /// </summary>
    public partial class DowngradeWindow : Window
    {
        /// <summary>
        /// Holds the view that was swapped in last. It is assigned before the storyboard starts, so
        /// it already names the incoming view while the animation runs.
        /// </summary>
        UserControl currentControl;
        public DowngradeWindow()
        {
            InitializeComponent();
            DataContext = new Configuration();
            MouseLeftButtonDown += new MouseButtonEventHandler(DowngradeWindow_MouseLeftButtonDown);
        }

        void DowngradeWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held down, which this mouse-down
            // handler ensures.
            DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Bootstrapper.Exit(ActionResult.UserExit);
        }

        private void SwapBackViews(UserControl currentView, UserControl previousView)
        {
            currentControl = previousView;
            Storyboard storyboardBack = this.Resources["StoryboardBack"] as Storyboard;
            // Animations 0, 1 and 4 target the view coming back and 2 and 3 the view leaving, so
            // these indices must stay in step with the resource's animation order.
            storyboardBack.Children[0].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[2].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[3].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[4].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Begin();
        }

        /// <summary>
        /// The parameters run (outgoing, incoming), the reverse of SwapBackViews. Animations 0, 3
        /// and 4 target the incoming view and 1 and 2 the outgoing one.
        /// </summary>
        private void SwapViews(UserControl previousView, UserControl nextView)
        {
            currentControl = nextView;
            Storyboard storyboardNext = this.Resources["StoryboardNext"] as Storyboard;
            storyboardNext.Children[0].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardNext.Children[2].SetValue(Storyboard.TargetProperty, previousView);
            storyboardNext.Children[3].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Children[4].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Begin();
        }
    }
}
