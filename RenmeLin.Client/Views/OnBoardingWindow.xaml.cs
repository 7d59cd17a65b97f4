/*
 * Drives the onboarding window through a series of child views: account choice, then login or
 * signup, then an intro view, a follow view and an optional verify view. Each step's event handler
 * picks the next view, sometimes first executing a command on the BoardingViewModel taken from
 * DataContext at load. SwapViews and SwapBackViews retarget fixed storyboard children to animate
 * the change and record the incoming view in currentControl, which the close button reads. The
 * flow ends in one of two ways: it shows the owner window and closes, or it opens a single
 * MainWindow and closes this window once that window has loaded.
 */
using GalaSoft.MvvmLight.Threading;
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RenmeLin.Client.ViewModel;
using RenmeLin.Common;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for OnBoardingWindow.xaml
    /// </summary>
    public partial class OnBoardingWindow : Window
    {
        /// <summary>
        /// Native handle of this window, set on Loaded; it is used both to install the message hook
        /// and by btnMin_Click.
        /// </summary>
        IntPtr hWnd;
        public bool HasParent { get; set; }

        /// <summary>
        /// Created at most once, on the exit path when there is no owner; the null check in both
        /// exit handlers keeps a repeated click from opening another MainWindow.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// When set before load, the account view is skipped and the window starts on the login
        /// view.
        /// </summary>
        public bool SkipAccount { get; set; }

        /// <summary>
        /// Taken from DataContext on Loaded; every handler that executes a command reads it
        /// afterwards.
        /// </summary>
        private BoardingViewModel viewModel;

        /// <summary>
        /// Last view swapped in, null until the first swap; btnClose_Click clears stored settings
        /// only when it is non-null.
        /// </summary>
        private UserControl currentControl;

        public OnBoardingWindow()
        {
            HasParent = false;
            InitializeComponent();
            MouseLeftButtonDown += OnBoardingWindow_MouseLeftButtonDown;
            KeyUp += OnBoardingWindow_KeyUp;
            Loaded += OnBoardingWindow_Loaded;
        }

        void OnBoardingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handle and HwndSource are read on Loaded rather than in the constructor, where
            // the native window does not yet exist.
            hWnd = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(hWnd);
            source.AddHook(WindowProc);
            viewModel = DataContext as BoardingViewModel;
            // Reset on each load so the follow step leads to verify only if a signup happens
            // during this run.
            viewModel.SignupViewModel.HasSignedIn = false;
            if (Owner != null)
                viewModel.LoginViewModel.IsFirst = false;
            // Skipping the account view also skips OnAccountNextPressed, so the login load command
            // that handler would have run is executed here instead.
            if (SkipAccount)
            {
                SwapViews(ucAccount, ucLogin);
                viewModel.LoginViewModel.OnViewLoadedCommand.Execute(null);
            }
            try
            {
                // An icon that fails to load is logged and otherwise ignored, so the window still
                // opens.
                var uri = new Uri(string.Format("pack://application:,,,/RenmeLin.Client;component/Assets/EvdaLix_App_Icon_off.ico"), UriKind.Absolute);
                this.Icon = new BitmapImage(uri);
            }
            catch (Exception ex)
            {
                Logger.Log("couldn't set TB icon on OnBoarding", Logger.LogType.Error);
            }
        }

        /// <summary>
        /// For message 0x0112, wParam 0xF020 (the value btnMin_Click sends) sets Minimized and
        /// 0xF120 sets Normal, and both are marked handled so default processing is skipped; every
        /// other message passes through unchanged.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0112)
            {
                if (wParam.ToInt32() == 0xF020)
                {
                    WindowState = WindowState.Minimized;
                    handled = true;
                }
                else if (wParam.ToInt32() == 0xF120)
                {
                    WindowState = WindowState.Normal;
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        void OnBoardingWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // Shortcuts act only while Utils.IsGodModeUnlocked is true: Up and Down step Opacity
            // by 0.1, 9 sets it to 0 and 0 sets it back to 1.
            if (Utils.IsGodModeUnlocked)
            {
                switch (e.Key)
                {
                    case Key.Right:
                        break;
                    case Key.Up:
                        Opacity += 0.1d;
                        break;
                    case Key.Down:
                        Opacity -= 0.1d;
                        break;
                    case Key.D9:
                        Opacity = 0;
                        break;
                    case Key.D0:
                        Opacity = 1;
                        break;
                    default:
                        break;
                }
            }
        }
        
        void OnBoardingWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the left button anywhere on the window that does not handle the click
            // itself starts a drag of the window.
            DragMove();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            // The minimize goes through the window's own message path, so WindowProc's hook is
            // what actually sets Minimized.
            WindowManager.SendMessage(hWnd, 0x0112, (IntPtr)0xF020, IntPtr.Zero);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Stored settings are wiped only after at least one view swap; closing on the starting
            // view keeps them, and in both cases the whole application shuts down, not just this
            // window.
            if (currentControl != null)
            {
                IsolatedStorageSettings.ApplicationSettings.Clear();
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            Application.Current.Shutdown();
        }

        private void OnAccountNextPressed(object sender, EventArgs e)
        {
            // IsNew holds the account view's radio choice: new users go to signup, others to
            // login, whose load command runs before its view animates in.
            if (ucAccount.IsNew)
                SwapViews(ucAccount, ucSignup);
            else
            {
                viewModel.LoginViewModel.OnViewLoadedCommand.Execute(null);
                SwapViews(ucAccount, ucLogin);
            }
        }

        private void OnLoginCompleted(object sender, EventArgs e)
        {
            // CheckBeginInvokeOnUI runs the swap directly when already on the UI thread and
            // otherwise queues it to the dispatcher, so the storyboard always starts on the UI
            // thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                SwapViews(ucLogin, ucMeetRenmeLin);
            });

        }

        private void OnMeetNextPressed(object sender, EventArgs e)
        {
            // Loads the follow view's data before the view animates in.
            viewModel.FollowEvdaLixViewModel.OnViewLoadedCommand.Execute(null);
            SwapViews(ucMeetRenmeLin, ucFollow);
        }

        private void OnVerifyNextPressed(object sender, EventArgs e)
        {
            // With an owner, the owner is shown and asked to CheckStatus before this window
            // closes, and no MainWindow is created.
            if (Owner != null)
            {
                Owner.Show();
                (Owner as MainWindow).CheckStatus();
                Close();
                return;
            }
            // Without an owner a single MainWindow is opened and this window is hidden at once;
            // mainWindow_Loaded closes it later, once the main window has loaded.
            if (_mainWindow == null)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Loaded += mainWindow_Loaded;
                _mainWindow.Show();
                Hide();
            }
        }

        private void OnFollowNextPressed(object sender, EventArgs e)
        {
            // The verify step is shown only after a signup in this run; otherwise the flow ends
            // here as in OnVerifyNextPressed, but without calling CheckStatus.
            if (viewModel.SignupViewModel.HasSignedIn)
            {
                SwapViews(ucFollow, ucVerify);
                return;
            }
            if (Owner != null)
            {
                Owner.Show();
                Close();
                return;
            }
            if (_mainWindow == null)
            {
                _mainWindow = new MainWindow();
                _mainWindow.Loaded += mainWindow_Loaded;
                _mainWindow.Show();
                Hide();
            }
        }

        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Closing waits for this point so that the onboarding window goes away only after its
            // replacement has loaded.
            Close();
        }

        private void OnLoginCreatePressed(object sender, EventArgs e)
        {
            SwapViews(ucLogin, ucSignup);
        }

        private void OnLoginBackPressed(object sender, EventArgs e)
        {
            SwapBackViews(ucLogin, ucAccount);
        }

        private void OnSignupBackPressed(object sender, EventArgs e)
        {
            SwapBackViews(ucSignup, ucAccount);
        }

        private void OnSignupCompleted(object sender, EventArgs e)
        {
            // The same UI-thread dispatch as in OnLoginCompleted.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                SwapViews(ucSignup, ucMeetRenmeLin);
            });
        }

        /// <summary>
        /// Reverse transition: children 0, 1 and 4 of StoryboardBack target the returning view and
        /// children 2 and 3 the leaving one, so these indexes must match the order of the
        /// storyboard's children in the resource.
        /// </summary>
        private void SwapBackViews(UserControl currentView, UserControl previousView)
        {
            currentControl = previousView;
            var story = Resources["StoryboardBack"] as Storyboard;

            (story.Children[0]).SetValue(Storyboard.TargetProperty, previousView);
            (story.Children[1]).SetValue(Storyboard.TargetProperty, previousView);
            (story.Children[2]).SetValue(Storyboard.TargetProperty, currentView);
            (story.Children[3]).SetValue(Storyboard.TargetProperty, currentView);
            (story.Children[4]).SetValue(Storyboard.TargetProperty, previousView);

            story.Begin();
        }

        /// <summary>
        /// Forward transition: children 0, 3 and 4 of StoryboardNext target the incoming view and 1
        /// and 2 the outgoing one, so the resource needs at least five children in that order; the
        /// one shared storyboard is retargeted on every swap.
        /// </summary>
        private void SwapViews(UserControl previousView, UserControl nextView)
        {
            currentControl = nextView;
            var story = Resources["StoryboardNext"] as Storyboard;

            (story.Children[0]).SetValue(Storyboard.TargetProperty, nextView);
            (story.Children[1]).SetValue(Storyboard.TargetProperty, previousView);
            (story.Children[2]).SetValue(Storyboard.TargetProperty, previousView);
            (story.Children[3]).SetValue(Storyboard.TargetProperty, nextView);
            (story.Children[4]).SetValue(Storyboard.TargetProperty, nextView);

            story.Begin();
        }
    }
}
