using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml. On a successful log in LoginViewModel closes it with
    /// MESS_WINDOW_CLOSE and tells MainWindow to show itself.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Messenger.Default.Register<string>(this, obj =>
            {
                if (obj == "MESS_WINDOW_CLOSE")
                    DispatcherHelper.CheckBeginInvokeOnUI(Close);
            });
            Closed += (s, e) => Messenger.Default.Unregister(this);
        }
    }
}
