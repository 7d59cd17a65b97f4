/*
 * Onboarding step whose button raises the next event with null arguments, leaving the choice of
 * the following step to the event's subscriber.
 */
using System.Windows;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for DiagnoseBegin.xaml
    /// </summary>
    public partial class DiagnoseBegin : OnBoardControl
    {
        public DiagnoseBegin()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RaiseNextPressed(null);
        }
    }
}
