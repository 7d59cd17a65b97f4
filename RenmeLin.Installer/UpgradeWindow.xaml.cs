/*
 * Runs the upgrade prompt window. Its XAML views are bound to a new Configuration, and it can be
 * dragged, minimized, or closed with a user-exit result. Moving to the upgrading view happens in
 * one of two ways: the user presses next in the upgrade view, or the bootstrapper command line
 * carries "-auto". In the automatic case, the window swaps views once it has loaded and also calls
 * Update on the Configuration. The StoryboardNext and StoryboardBack helpers retarget their
 * animations onto the given views and record the shown view in currentControl.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RenmeLin.Installer.Model;
using ActionResult = Microsoft.Deployment.WindowsInstaller.ActionResult;

namespace RenmeLin.Installer
{
    /// <summary>
    /// Upgrade window. This window will show as a pop up dialog when the installation detects an existing installation
    /// and prompt users to decide if they'd like to upgrade EvdaLix.
    /// </summary>
    public partial class UpgradeWindow : Window
    {
        UserControl currentControl;
        public UpgradeWindow()
        {
            InitializeComponent();
            DataContext = new Configuration();
            // Pressing next only swaps the views. In this window, Update is called only on the
            // automatic path in the Loaded handler.
            ucUpgrade.OnNextPressed += OnUpgradeNextPressed;
            Loaded += new RoutedEventHandler(UpgradeWindow_Loaded);
            MouseLeftButtonDown += new MouseButtonEventHandler(UpgradeWindow_MouseLeftButtonDown);
        }

        void UpgradeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // This waits for Loaded so that the named views and the storyboard resources exist
            // before the animation is started.
            var args = Bootstrapper.Current.Command.GetCommandLineArgs();
            // The argument must equal "-auto" exactly, since the check is an element match. Forms
            // such as "/auto" or "-AUTO" leave the user to press next.
            if (args.Contains("-auto"))
            {
                // The views are swapped before Update is called, so the upgrading view is already
                // animating in while the upgrade starts. The DataContext is the Configuration set
                // in the constructor.
                SwapViews(ucUpgrade, ucUpgrading);
                (DataContext as Configuration).Update();
            }

        }

        void UpgradeWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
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
            storyboardBack.Children[0].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[2].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[3].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[4].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Begin();
        }

        private void SwapViews(UserControl previousView, UserControl nextView)
        {
            currentControl = nextView;
            Storyboard storyboardNext = this.Resources["StoryboardNext"] as Storyboard;
            // Animations 0, 3 and 4 target the incoming view and 1 and 2 the outgoing one,
            // matching the order of the StoryboardNext resource.
            storyboardNext.Children[0].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardNext.Children[2].SetValue(Storyboard.TargetProperty, previousView);
            storyboardNext.Children[3].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Children[4].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Begin();
        }

        /// <summary>
        /// This is the manual counterpart of the "-auto" path and performs the same view swap.
        /// </summary>
        private void OnUpgradeNextPressed(object sender, EventArgs e)
        {
            SwapViews(ucUpgrade, ucUpgrading);
        }
    }
}
