/*
 * Code-behind for the upgrade view. Update raises the next-pressed notification and then starts
 * the update through the Configuration data context. Close ends the session with a user-exit
 * result.
 */
#region

using System.Windows;
using RenmeLin.Installer.Model;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for UpgradeView.xaml
    /// </summary>
    public partial class UpgradeView
    {
        public UpgradeView()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Bootstrapper.Exit(Microsoft.Deployment.WindowsInstaller.ActionResult.UserExit);
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            RaiseNextPressed();
            ((Configuration) DataContext).Update();
        }
    }
}
