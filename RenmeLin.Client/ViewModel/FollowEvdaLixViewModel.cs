/*
 * Supplies the text for an onboarding view: when the view's loaded command runs, it fills the
 * welcome message and picks the window title and next-button label according to whether the shared
 * signup view model reports a sign-in. Each setter raises a change notification only when the new
 * value differs, so re-running the command with the same outcome causes no rebinding.
 */
using RenmeLin.Client.Ress;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace RenmeLin.Client.ViewModel
{
    public class FollowEvdaLixViewModel : ViewModelBase
    {
        /// <summary>
        /// These names are passed to RaisePropertyChanged and must match the property names
        /// exactly, or bound controls won't refresh.
        /// </summary>
        public const string PropertyWelcomeMessage = "WelcomeMessage";
        public const string PropertyWindowTitle = "WindowTitle";
        public const string PropertyButtonNext = "ButtonNext";

        private string _welcomeMessage;
        private string _windowTitle;
        private string _btnNext;
        
        public string WelcomeMessage
        {
            get { return _welcomeMessage; }
            set
            {
                if (_welcomeMessage != value)
                {
                    _welcomeMessage = value;
                    RaisePropertyChanged(PropertyWelcomeMessage);
                }
            }
        }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    RaisePropertyChanged(PropertyWindowTitle);
                }
            }
        }

        public string ButtonNext
        {
            get { return _btnNext; }
            set
            {
                if (_btnNext != value)
                {
                    _btnNext = value;
                    RaisePropertyChanged(PropertyButtonNext);
                }
            }
        }

        public RelayCommand OnViewLoadedCommand { get; set; }

        public FollowEvdaLixViewModel()
        {
            OnViewLoadedCommand = new RelayCommand(() =>
            {
                // The locator is fetched from application resources under the key "Locator" each
                // time the command runs, so the sign-in state is read at load time rather than at
                // construction.
                ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
                WelcomeMessage = RenmeLin.Client.Ress.Strings.FollowEvdaLix;

                // Signed-in users get the FollowEvdaLixTitle title and the Next label; otherwise
                // the YoureDone title and the StartTunneling label are shown.
                if (locator.BoardingViewModel.SignupViewModel.HasSignedIn)
                {
                    WindowTitle = RenmeLin.Client.Ress.Strings.FollowEvdaLixTitle;
                    ButtonNext = Strings.Next;
                }
                else
                {
                    WindowTitle = Strings.YoureDone;
                    ButtonNext = Strings.StartTunneling;
                }
            });
        }
    }
}
