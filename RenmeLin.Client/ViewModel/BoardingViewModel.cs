/*
 * Groups the child view models of an onboarding flow under one parent that a view can bind to, and
 * exposes a shared busy flag. The constructor builds each child once, and the public setters can
 * replace them.
 */
using GalaSoft.MvvmLight;

namespace RenmeLin.Client.ViewModel
{
    public class BoardingViewModel : ViewModelBase
    {
        private bool isBusy = false;

        public bool IsBusy {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        public LoginViewModel LoginViewModel { get; set; }
        public SignupViewModel SignupViewModel { get; set; }
        public FollowEvdaLixViewModel FollowEvdaLixViewModel { get; set; }
        public VerifyEmailViewModel VerifyEmailViewModel { get; set; }

        public BoardingViewModel()
        {
            IsBusy = false;
            // Only the login child gets IsOnBoard true and IsFirst false; the signup child only
            // has its busy flag cleared.
            LoginViewModel = new LoginViewModel()
            {
                IsOnBoard = true,
                IsBusy = false,
                IsFirst = false
            };
            SignupViewModel = new SignupViewModel() { IsBusy = false };
            FollowEvdaLixViewModel = new FollowEvdaLixViewModel();
            VerifyEmailViewModel = new VerifyEmailViewModel();
        }
    }
}
