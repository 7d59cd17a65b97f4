/*
 * Drives a login form: it holds the username, password and validation message the view binds to,
 * validates them, and sends the credentials through a RenmeLinClient register call on a background
 * worker. LoginCommand validates the username and then the password, and calls Login only if both
 * pass. OnRegisterComplete turns the response into a validation message or, on success, raises
 * OnRegisteredUserChanged, saves the credentials, reloads preferences and sends MVVM Light
 * messages that either advance onboarding or swap the login window for the main window.
 * ValidationSummary is one shared string, so each step may overwrite or clear a message another
 * step set.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using RenmeLin.Api;
using RenmeLin.Client.Lib;
using RenmeLin.Client.Views;
using RenmeLin.Client.Views.UserControls;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client.ViewModel
{
    public class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised after a successful register response with the returned Registration; subscribers
        /// receive this view model as sender.
        /// </summary>
        public delegate void RegisteredUserChanged(object sender, Registration e);
        public event RegisteredUserChanged OnRegisteredUserChanged;

        public const string PropertyUsername = "Username";
        public const string PropertyPassword = "Password";
        public const string PropertyValidationSummary = "ValidationSummary";

        private bool isBusy;

        private string _username;
        private string _password;
        private string _validationSummary;

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    RaisePropertyChanged(PropertyUsername);
                    // Validating on each change with focusIN true reports an empty username at
                    // once but holds back the invalid-address message until LoginCommand runs, so
                    // a partly typed address isn't flagged while it is being typed.
                    ValidateLogin(LoginViewModel.PropertyUsername, true);
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    RaisePropertyChanged(PropertyPassword);
                }
            }
        }

        public string ValidationSummary
        {
            get { return _validationSummary; }
            set
            {
                if (_validationSummary != value)
                {
                    _validationSummary = value;
                    RaisePropertyChanged(PropertyValidationSummary);
                }
            }
        }

        private void RaiseRegisteredUserChanged(Registration e)
        {
            // The null check covers the case of no subscribers; invoking an event with no handlers
            // would throw.
            if (this.OnRegisteredUserChanged != null)
            {
                OnRegisteredUserChanged(this, e);
            }
        }

        public RelayCommand LoginCommand { get; set; }
        public RelayCommand OnViewLoadedCommand { get; set; }
        public RelayCommand ForgotPasswordCommand { get; set; }

        /// <summary>
        /// Both flags are set from outside this class, and together they choose where a successful
        /// login leads in OnRegisterComplete.
        /// </summary>
        public bool IsOnBoard { get; set; }
        public bool IsFirst { get; set; }

        public LoginViewModel()
        {
            IsBusy = false;
            IsFirst = false;

            LoginCommand = new RelayCommand(() =>
            {
                // The && short-circuits, so the password is checked only when the username passes
                // and ValidationSummary shows one problem at a time, username first.
                if (ValidateLogin(LoginViewModel.PropertyUsername, false) && ValidateLogin(LoginViewModel.PropertyPassword, false))
                {
                    ValidationSummary = string.Empty;
                    Login();
                }
            });

            OnViewLoadedCommand = new RelayCommand(() =>
            {
                // Clearing the password each time the view loads means the view never shows a
                // previously entered password.
                Password = string.Empty;
            });

            ForgotPasswordCommand = new RelayCommand(() =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // launch browser
                    Utils.LaunchBrowser(Utils.GetBaseWebsite() + "passwordReset/");
                });
            });

        }

        public void Login()
        {
            Logger.Log("Login command executed", Logger.LogType.Info);

            // IsBusy stays true until OnRegisterComplete clears it, which happens both for a
            // status response and for a null result.
            this.IsBusy = true;

            BackgroundHelper.DoWork((s, args) =>
            {
                Logger.Log("Switched to background thread for register call", Logger.LogType.Info);

                RenmeLinClient client = new RenmeLinClient();

                // The register call is not awaited; the continuation handles the result, so the
                // log line after it can run before the response arrives.
                client.Register(Username, Password, 0).ContinueWith(task =>
                {
                    OnRegisterComplete(task.Result);
                });

                Logger.Log("Line after register", Logger.LogType.Info);
            });
        }

        private void OnRegisterComplete(TBHttpResult<Registration> response)
        {
            Logger.Log("Login OnRegisterComplete", Logger.LogType.Info);

            this.IsBusy = false;

            // A null Result is treated as a timeout and shown as ConnectionTimeout.
            if (response.Result != null)
            {
                Logger.Log("OnRegisterComplete Status: " + response.Result.Status, Logger.LogType.Info);

                // Only the exact status "FAILURE" counts as a failure; any other status follows
                // the success path.
                if (response.Result.Status == "FAILURE")
                {
                    // Known server messages are matched by substring and replaced with localized
                    // text; any other message is shown as the server sent it.
                    if (response.Result.Message.Contains("has not been confirmed"))
                    {
                        ValidationSummary = Ress.Strings.AccountNotVerified;
                    }
                    else if (response.Result.Message.Contains("Unknown username or password"))
                    {
                        ValidationSummary = Ress.Strings.UnknownUsername;
                    }
                    else
                    {
                        ValidationSummary = response.Result.Message;
                    }

                    // Messenger.Default.Send<string, Login> delivers the token only to registered
                    // recipients of type Login.
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<string, Login>("MESS_LOGIN_FAILED");

                    Logger.Log("ERROR AUTH API", Logger.LogType.Error);
                }
                else
                {
                    RaiseRegisteredUserChanged(response.Result);

                    Utils.SafeSave("STORE_USER", Username);
                    Utils.SafeSave("STORE_PASS", Password);

                    ViewModelLocator locator = System.Windows.Application.Current.Resources["Locator"] as ViewModelLocator;
                    locator.PreferencesViewModel.LoadSettings();

                    // Example: IsOnBoard true and IsFirst false advances onboarding; IsOnBoard
                    // false, or IsFirst true, closes the login window and shows the main window.
                    if (this.IsOnBoard && !IsFirst)
                    {
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<string, Login>("MESS_ONBOARDING_NEXT");
                    }
                    else
                    {
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<string, LoginWindow>("MESS_WINDOW_CLOSE");
                        GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<string, MainWindow>("MESS_WINDOW_SHOW");
                    }
                }
            }
            else
            {
                ValidationSummary = Ress.Strings.ConnectionTimeout;

                Logger.Log("Timeout API", Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Returns true only when the named field passes; an unknown field name leaves isValid
        /// false and ValidationSummary unchanged.
        /// </summary>
        public bool ValidateLogin(string field, bool focusIN = false)
        {
            bool isValid = false;

            switch (field)
            {
                case PropertyUsername:

                    if (string.IsNullOrEmpty(this.Username))
                    {
                        ValidationSummary = Ress.Strings.RequiredEmailAddress;
                    }
                    else if (!Utils.IsValidEmail(Username))
                    {
                        if (!focusIN)
                            ValidationSummary = Ress.Strings.InvalidEmailAddress;
                    }
                    else
                    {
                        // Only the invalid-address message is cleared here, so a different message
                        // set earlier survives a valid username.
                        ValidationSummary = (ValidationSummary == Ress.Strings.InvalidEmailAddress) ? string.Empty : ValidationSummary;
                        isValid = true;
                    }
                    break;
                case PropertyPassword:

                    if (string.IsNullOrEmpty(this.Password))
                    {
                        ValidationSummary = Ress.Strings.RequiredPassword;
                    }
                    else
                    {
                        // Likewise only RequiredPassword is cleared, so any other message already
                        // in ValidationSummary stays in place.
                        ValidationSummary = (ValidationSummary == Ress.Strings.RequiredPassword) ? string.Empty : ValidationSummary;
                        isValid = true;
                    }
                    break;
            }

            return isValid;            
        }
    }
}
