/*
 * Code-behind for the uninstall view. Uninstall raises the next-pressed notification and then
 * starts removal through the Configuration data context. Help calls Configuration.Help only when
 * the data context is a Configuration.
 */
#region

using System.Windows;
using RenmeLin.Installer.Model;

#endregion

namespace RenmeLin.Installer.UserControls
{
    /// <summary>
    ///     Interaction logic for UninstallView.xaml
    /// </summary>
    public partial class UninstallView
    {
        public UninstallView()
        {
            InitializeComponent();
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            RaiseNextPressed();
            ((Configuration) DataContext).Uninstall();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            var config = DataContext as Configuration;
            if (config != null) config.Help();
        }
    }
}
