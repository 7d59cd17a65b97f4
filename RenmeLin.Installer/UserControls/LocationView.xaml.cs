/*
 * Code-behind for the install location view. Back and Install raise navigation notifications, and
 * Install also starts installation through the Configuration data context. Cancel exits the
 * session. Browse lets the user pick a folder that becomes Configuration.InstallPath.
 */
#region

using System;
using System.Linq;
using System.Windows;
using RenmeLin.Installer.Model;
using Forms = System.Windows.Forms;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for LocationView.xaml
    /// </summary>
    public partial class LocationView
    {
        public LocationView()
        {
            InitializeComponent();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            RaiseBackPressed();
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // The next-pressed notification is raised before Install is called. The data context
            // must be a Configuration, or the cast throws.
            RaiseNextPressed();
            ((Configuration) DataContext).Install();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Bootstrapper.Exit(Microsoft.Deployment.WindowsInstaller.ActionResult.UserExit);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the 32-bit Program Files folder.
            var folderDialog = new Forms.FolderBrowserDialog
            {
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
            };

            Forms.DialogResult dialogResult = folderDialog.ShowDialog();
            // Only a confirmed choice changes the install path. A cancelled dialog leaves the path
            // as it was.
            if (dialogResult.ToString() == "OK")
            {
                string newPath = folderDialog.SelectedPath;
                // The last path segment is compared case-insensitively. For example, "C:\Apps"
                // becomes "C:\Apps\EvdaLix", while "D:\evdalix" is kept as chosen.
                if (newPath.Split(new[] {'\\'}).Last().ToLowerInvariant() != "evdalix")
                    newPath = newPath + "\\EvdaLix";

                ((Configuration) DataContext).InstallPath = newPath;
            }
        }
    }
}
