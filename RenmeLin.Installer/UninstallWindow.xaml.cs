/*
 * Runs the uninstall dialog window, which is bound to a new Configuration, can be dragged by its
 * body, minimizes on request and exits the bootstrapper with a user-exit result on close. The flow
 * is one step: when the uninstall view raises its next event, the window animates from that view
 * to the uninstalling view by retargeting the StoryboardNext resource and records the new view in
 * currentControl.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RenmeLin.Installer.Model;
using ActionResult = Microsoft.Deployment.WindowsInstaller.ActionResult;

namespace RenmeLin.Installer
{
    /// <summary>
    /// This window is a pop up dialog when uninstalling EvdaLix.
    /// </summary>
    public partial class UninstallWindow : Window
    {
        UserControl currentControl;
        public UninstallWindow()
        {
            InitializeComponent();
            DataContext = new Configuration();
            // This is subscribed once in the constructor, so each press of next triggers exactly
            // one transition to the uninstalling view.
            ucUninstall.OnNextPressed += OnUninstallNextPressed;
            MouseLeftButtonDown += new MouseButtonEventHandler(UninstallWindow_MouseLeftButtonDown);
        }

        void UninstallWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window ends the whole bootstrapper run with UserExit, not only this
            // window.
            Bootstrapper.Exit(ActionResult.UserExit);
        }

        private void SwapBackViews(UserControl currentView, UserControl previousView)
        {
            currentControl = previousView;
            // The view being returned to gets animations 0, 1 and 4 and the view being left gets 2
            // and 3. Note that the argument order is (current, previous).
            Storyboard storyboardBack = this.Resources["StoryboardBack"] as Storyboard;
            storyboardBack.Children[0].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[2].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[3].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[4].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Begin();
        }

        /// <summary>
        /// This reassigns the targets of the shared StoryboardNext resource each time, so a call
        /// always animates the pair passed in, not the pair from an earlier call.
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

        /// <summary>
        /// The only transition wired in this window, from ucUninstall to ucUninstalling.
        /// </summary>
        private void OnUninstallNextPressed(object sender, EventArgs e)
        {
            SwapViews(ucUninstall, ucUninstalling);
        }
    }
}
