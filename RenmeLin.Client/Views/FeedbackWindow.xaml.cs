/*
 * Code-behind for the feedback window. Pressing the left mouse button anywhere on it drags it, and
 * its two title buttons minimize or close it. Once it has loaded, it takes its icon from an
 * embedded resource and closes itself when the default messenger delivers one particular string.
 */
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Windows;
using System.Windows.Input;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        public FeedbackWindow()
        {
            InitializeComponent();

            //Mouse down drags the window
            this.MouseLeftButtonDown += FeedbackWindow_MouseLeftButtonDown;

            //on window load, we set the icon and register for the message closing the window
            this.Loaded += FeedbackWindow_Loaded;
        }

        private void FeedbackWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to load the icon is only logged, so the window still opens without it.
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/RenmeLin.Client;component/Assets/EvdaLix_App_Icon_off.ico", UriKind.Absolute));
            }
            catch (Exception)
            {
                RenmeLin.Common.Logger.Log("couldn't set TB icon on Feedback", RenmeLin.Common.Logger.LogType.Error);
            }
            Messenger.Default.Register<string>(this, (param) =>
            {
                if (param == "MESS_WINDOW_CLOSE")
                {
                    // Runs the close at once when already on the UI thread and otherwise queues it
                    // on the dispatcher, since the message may be sent from another thread.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this.Close();
                    });
                }
            });
        }

        private void FeedbackWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
