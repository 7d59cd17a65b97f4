/*
 * Lets the user confirm a Twitter handle before a browser is opened. ViewLoadedCommand must run
 * first: it fetches MainViewModel from the locator and copies the registered user's handle into
 * TwitterID. ConfirmTweetCommand then either asks TwitterWindow to launch the browser at once,
 * when the handle matches the cached user, or sends the new handle to the server with the stored
 * credentials and lets OnUpdateComplete decide.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Common;
using RenmeLin.Api;


namespace RenmeLin.Client.ViewModel
{
    public class TwitterViewModel : ViewModelBase
    {
        public const string PropertyIsBusy = "IsBusy";
        public const string PropertyTwitterID = "TwitterID";

        #region Variables
        private bool isBusy;
        private string _twitterID;
        /// <summary>
        /// Set only by ViewLoadedCommand; ConfirmTweetCommand reads it to compare and update the
        /// cached handle.
        /// </summary>
        private MainViewModel mainViewModel;
        #endregion

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged(PropertyIsBusy);
                }
            }
        }

        public string TwitterID
        {
            get
            {
                return _twitterID;
            }
            set
            {
                if (_twitterID != value)
                {
                    _twitterID = value;
                    RaisePropertyChanged(PropertyTwitterID);
                }
            }
        }

        public RelayCommand ConfirmTweetCommand { get; set; }
        public RelayCommand ViewLoadedCommand { get; set; }

        public TwitterViewModel()
        {
            ViewLoadedCommand = new RelayCommand(() =>
                {
                    ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                    mainViewModel = locator.MainViewModel;
                    TwitterID = mainViewModel.RegisteredUser.TwitterId;
                });

            ConfirmTweetCommand = new RelayCommand(
                () =>
                {
                    // In UI test mode the browser message is sent without touching IsBusy or the
                    // server.
                    if (Utils.UITestMode != null)
                    {
                        Messenger.Default.Send<string, RenmeLin.Client.Views.TwitterWindow>("MESS_TWITTER_LAUNCHBROWSER");
                        return;
                    }
                    
                    IsBusy = true;

                    // The cached user is updated before the server answers, so a repeat confirm
                    // with the same handle goes straight to the browser. IsBusy stays set on that
                    // path. A failed update puts the old handle back, so the next confirm sends
                    // it again.
                    if (TwitterID != mainViewModel.RegisteredUser.TwitterId)
                    {
                        var oldTwitterId = mainViewModel.RegisteredUser.TwitterId;
                        mainViewModel.RegisteredUser.TwitterId = TwitterID;
                        // The credentials are read from the keys that the signup flow saves after
                        // a successful registration.
                        new RenmeLinClient().UpdateTwitter(Utils.SafeRestore("STORE_USER"),
                            Utils.SafeRestore("STORE_PASS"), TwitterID).ContinueWith((task) =>
                        {
                            // The update counts as successful only when there is no error and the
                            // result is true, the same test OnUpdateComplete applies.
                            if (task.Result.Error != null || task.Result.Result != true)
                                mainViewModel.RegisteredUser.TwitterId = oldTwitterId;
                            OnUpdateComplete(task.Result);
                        });
                    }
                    else
                    {
                        Messenger.Default.Send<string, RenmeLin.Client.Views.TwitterWindow>("MESS_TWITTER_LAUNCHBROWSER");
                    }
                });
        }

        #region RESPONSE
        #region UpdateResponse
        /// <summary>
        /// A success opens the browser and leaves IsBusy set; an error or a false result clears
        /// IsBusy so the user can confirm again.
        /// </summary>
        private void OnUpdateComplete(TBHttpResult<bool> response)
        {
            if (response.Error == null && response.Result == true)
            {
                Messenger.Default.Send<string, RenmeLin.Client.Views.TwitterWindow>("MESS_TWITTER_LAUNCHBROWSER");
                return;
            }

            IsBusy = false;
        }
        #endregion
        #endregion
    }
}
