/*
 * Runs the borderless install window. It wires each view's Next and Back events to storyboard
 * transitions, which move between the licence, location and installing views. One Configuration
 * object is the window's DataContext, so every view shares it through WPF's inherited DataContext
 * unless a view sets its own. Dragging anywhere moves the window, and closing ends the
 * bootstrapper.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RenmeLin.Installer.Model;

namespace RenmeLin.Installer
{
    /// <summary>
    /// Install wizard, shown when EvdaLix is not installed yet: licence, then location, then the
    /// installing view.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new Configuration();
            // The wiring has two forward paths and one back path, from location to licence. The
            // installing view gets no handler here, so it has no way back.
            ucLicence.OnNextPressed += (s, e) => SwapViews(ucLicence, ucLocation);
            ucLocation.OnBackPressed += (s, e) => SwapBackViews(ucLocation, ucLicence);
            ucLocation.OnNextPressed += (s, e) => SwapViews(ucLocation, ucInstalling);
            // DragMove is started by any left press that reaches the window, which lets the
            // borderless window be moved from its surface.
            MouseLeftButtonDown += new MouseButtonEventHandler(MainWindow_MouseLeftButtonDown);
        }

        void MainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing cancels the whole setup with UserExit.
            Bootstrapper.Exit(ActionResult.UserExit);
        }

        /// <summary>
        /// This mirrors SwapViews with the roles swapped. Children 0, 1 and 4 animate the view
        /// coming back, and children 2 and 3 animate the view leaving.
        /// </summary>
        private void SwapBackViews(UserControl currentView, UserControl previousView)
        {
            // The one shared Storyboard resource is retargeted on each call. A missing resource
            // gives null through "as", and the next line then throws.
            Storyboard storyboardBack = this.Resources["StoryboardBack"] as Storyboard;
            // Indices follow the child order of StoryboardBack in the XAML.
            storyboardBack.Children[0].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Children[2].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[3].SetValue(Storyboard.TargetProperty, currentView);
            storyboardBack.Children[4].SetValue(Storyboard.TargetProperty, previousView);
            storyboardBack.Begin();
        }

        /// <summary>
        /// Children 0, 3 and 4 animate the incoming view, and children 1 and 2 animate the outgoing
        /// one, so the order must match the XAML.
        /// </summary>
        private void SwapViews(UserControl previousView, UserControl nextView)
        {
            Storyboard storyboardNext = this.Resources["StoryboardNext"] as Storyboard;
            // Indices follow the child order of StoryboardNext in the XAML.
            storyboardNext.Children[0].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Children[1].SetValue(Storyboard.TargetProperty, previousView);
            storyboardNext.Children[2].SetValue(Storyboard.TargetProperty, previousView);
            storyboardNext.Children[3].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Children[4].SetValue(Storyboard.TargetProperty, nextView);
            storyboardNext.Begin();
        }
    }
}
