using System.Windows;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for MeetRenmeLin.xaml: three pages picked by the dots; Next on the last
    /// page ends the step.
    /// </summary>
    public partial class MeetRenmeLin : OnBoardControl
    {
        public MeetRenmeLin()
        {
            InitializeComponent();
        }

        private void OnNextClick(object sender, RoutedEventArgs e)
        {
            if (rbDot3.IsChecked == true)
                RaiseNextPressed(e);
            else if (rbDot2.IsChecked == true)
                rbDot3.IsChecked = true;
            else
                rbDot2.IsChecked = true;
        }
    }
}
