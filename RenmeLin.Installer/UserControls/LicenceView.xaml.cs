/*
 * Code-behind for the licence view. Next raises the next-pressed notification, and Cancel ends the
 * installer session with a user-exit result.
 */
#region

using System.Windows;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for LicenceView.xaml
    /// </summary>
    public partial class LicenceView
    {
        public LicenceView()
        {
            InitializeComponent();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            RaiseNextPressed();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Bootstrapper.Exit(Microsoft.Deployment.WindowsInstaller.ActionResult.UserExit);
        }
    }
}
