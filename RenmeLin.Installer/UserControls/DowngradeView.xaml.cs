/*
 * Code-behind for the downgrade view. Its close button ends the installer session through
 * Bootstrapper.Exit with a user-exit result.
 */
#region

using System.Windows;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for DowngradeView.xaml
    /// </summary>
    public partial class DowngradeView
    {
        public DowngradeView()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Bootstrapper.Exit(Microsoft.Deployment.WindowsInstaller.ActionResult.UserExit);
        }
    }
}
