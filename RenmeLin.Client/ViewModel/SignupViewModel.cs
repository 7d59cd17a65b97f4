/*
 * Backs the signup form: holds the User being registered, shows validation messages that other
 * controls post through the messenger, rates password strength and sends the signup request.
 * Validation messages are received only between the view's loaded and unloaded commands. A signup
 * runs only when no queued validation is pending and the required fields are filled. The request
 * runs through BackgroundHelper, and its continuation calls OnRegisterComplete, which on success
 * stores the email and password under the STORE_USER and STORE_PASS keys that the preferences and
 * Twitter view models read back.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using RenmeLin.Common;
using RenmeLin.Models;
using RenmeLin.Client.Ress;
using RenmeLin.Client.Lib;
using RenmeLin.Api;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Client.Views.UserControls;
using RenmeLin.Common.Validation;
using System.ComponentModel;

namespace RenmeLin.Client.ViewModel
{
    public class SignupViewModel : ViewModelBase
    {
        public static string PropertyValidationSummary = "ValidationSummary";
        public const string PropertyPasswordStrength = "PasswordStrength";
        public const string PropertyNewUser = "NewUser";
        public const string PropertyPasswordHint = "PasswordHint";

        #region Variables
        private string passwordStrength;
        private bool isBusy;
        private string _validationSummary;
        private User _newUser;
        private string _passwordHint;
        #endregion

        #region Properties
        public string PasswordStrength
        {
            get
            {
                return passwordStrength;
            }
            set
            {
                if (passwordStrength != value)
                {
                    passwordStrength = value;
                    RaisePropertyChanged(PropertyPasswordStrength);
                }
            }
        }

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

        /// <summary>
        /// Summary describing any problems with the captured data.
        /// </summary>
        public string ValidationSummary
        {
            get
            {
                return _validationSummary;
            }
            set
            {
                if (_validationSummary != value)
                {
                    _validationSummary = value;
                    RaisePropertyChanged(PropertyValidationSummary);
                }
            }
        }

        /// <summary>
        /// The user currently being registered.
        /// </summary>
        public User NewUser
        {
            get
            {
                return _newUser;
            }
            set
            {
                if (_newUser != value)
                {
                    _newUser = value;
                    RaisePropertyChanged(PropertyNewUser);
                }
            }
        }

        /// <summary>
        /// The password recommendation when the current password 
        /// is not satisfied.
        /// </summary>
        public string PasswordHint
        {
            get
            {
                return _passwordHint;
            }
            set
            {
                if(_passwordHint != value)
                {
                    _passwordHint = value;
                    RaisePropertyChanged(PropertyPasswordHint);
                }
            }
        }
        #endregion

        #region Commands
        public RelayCommand SignupCommand { get; set; }
        public RelayCommand OnViewLoadedCommand { get; set; }
        public RelayCommand OnViewUnLoadedCommand { get; set; }
        #endregion

        #region ValidationQueue
        public ValidationQueue ValidationQueue { get; set; }
        #endregion

        #region VARIABLES
        public bool HasSignedIn { get; set; }
        #endregion
        public SignupViewModel()
        {
            NewUser = new User();
            ValidationQueue = new ValidationQueue();
            HasSignedIn = false;

            OnViewLoadedCommand = new RelayCommand(() =>
            {
                // Each incoming message is queued, then the summary shows the Error of whatever
                // Pop returns, or empty text when Pop returns null.
                Messenger.Default.Register<ValidationObject>(this, (param) =>
                {
                    ValidationQueue.AddValidation(param);
                    var validation = ValidationQueue.Pop();
                    ValidationSummary = (validation == null) ? string.Empty : validation.Error;

                });
            });

            OnViewUnLoadedCommand = new RelayCommand(() =>
            {
                // Unregistering on unload stops messages from reaching this instance while the
                // view is not shown.
                Messenger.Default.Unregister<ValidationObject>(this);
            });

            SignupCommand = new RelayCommand(
                () =>
                {
                    // The queue is checked first, so ValidateFields runs only when Pop returns
                    // null.
                    if (ValidationQueue.Pop() == null && ValidateFields())
                    {
                        ValidationSummary = string.Empty;
                        IsBusy = true;

                        // In UI test mode the server call is skipped and onboarding advances at
                        // once; IsBusy stays true on this path.
                        if (Utils.UITestMode != null)
                        {
                            Messenger.Default.Send<string, Signup>("MESS_ONBOARDING_NEXT");
                            return;
                        }
                        
                        BackgroundHelper.DoWork(new DoWorkEventHandler((s, args) =>
                        {
                            Logger.Log("Switched to background thread for signup call", Logger.LogType.Verbose);

                            // The continuation runs after the signup task has finished, so reading
                            // task.Result there does not wait.
                            new RenmeLinClient().Signup(NewUser).ContinueWith((task) =>
                                {
                                    OnRegisterComplete(task.Result);
                                });

                            Logger.Log("Line after register", Logger.LogType.Verbose);
                        }));
                    }
                });
        }

        #region PRIVATE_METHODS
        /// <summary>
        /// Clears IsBusy first on every outcome. A null Result is treated as a timeout; a Result
        /// string equal to the FAILURE enum name shows the server's Details; any other value counts
        /// as success.
        /// </summary>
        private void OnRegisterComplete(TBHttpResult<SigninResponse> response)
        {
            IsBusy = false;

            if (response.Result != null)
            {
                if (response.Result.Result == APIResult.FAILURE.ToString())
                {
                    ValidationSummary = response.Result.Details;
                    Logger.Log(String.Format("ERROR AUTH API {0}", ValidationSummary), Logger.LogType.Warning);
                }
                else
                {
                    this.HasSignedIn = true;

                    // The preferences view model uses these keys to name the protected settings
                    // file, and the Twitter view model sends them as credentials.
                    Utils.SafeSave("STORE_USER", NewUser.Email);
                    Utils.SafeSave("STORE_PASS", NewUser.Password);

                    Messenger.Default.Send<string, Signup>("MESS_ONBOARDING_NEXT");
                }
            }
            else
            {
                ValidationSummary = Strings.ConnectionTimeout;
                Logger.Log("Timeout API", Logger.LogType.Warning);
            }
        }
        #endregion

        #region PUBLIC_METHODS
        /// <summary>
        /// Scores from 1 to 6: one base point, plus one each for at least 8 characters, at least 12
        /// characters, any digit, both a lower and an upper case letter, and a listed symbol. The
        /// password must be non-null because its Length is read first. Sets PasswordHint as a side
        /// effect and returns the strength label.
        /// </summary>
        public string TestPasswordStrength(string password)
        {
            int strength = 1;
            string strengthString = String.Empty;
            string passwordHint = String.Empty;

            if (password.Length < 8)
            {
                passwordHint = Strings.PasswordHint8Charac;
                strengthString = Strings.PasswordStrengthWeak;
            }
            else if (password.Length >= 8)
            {
                strength++;
            }

            if (password.Length >= 12)
            {
                strength++;
            }

            // IsMatch is not anchored, so a single digit anywhere satisfies this pattern.
            if (Regex.IsMatch(password, "[0-9]+(\\.[0-9][0-9]?)?", RegexOptions.ECMAScript))
            {
                strength++;
            }
            else
            {
                // Each hint only fills an empty slot, so the first failed check, in the order
                // length, digit, case, symbol, decides the hint.
                passwordHint = (passwordHint == String.Empty ? Strings.PasswordHintNumber : passwordHint);
            }

            if (Regex.IsMatch(password, "^(?=.*[a-z])(?=.*[A-Z]).+$", RegexOptions.ECMAScript))
            {
                strength++;
            }
            else
            {
                passwordHint = (passwordHint == String.Empty ? Strings.PasswordHintUppercase : passwordHint);
            }

            // The commas in the class are literal members, so ',' also counts as a symbol.
            if (Regex.IsMatch(password, "[!,@,#,$,%,^,&,*,?,_,~,\\-,£,(,)]", RegexOptions.ECMAScript))
            {
                strength++;
            }
            else
            {
                passwordHint = (passwordHint == String.Empty ? Strings.PasswordHintSymbols : passwordHint);
            }

            // For example, "Password1" scores 4 (base, 8 characters, digit, mixed case), gets the
            // symbols hint and is labelled Normal. "abc" scores 1 and is Weak with the 8-character
            // hint. Only a score of 6, which needs every check including 12 characters, is Strong.
            if (strength <= 3)
            {
                if (password.Length >= 8)
                {
                    if (strength <= 2)
                    {
                        passwordHint = (passwordHint == String.Empty ? Strings.PasswordHintNoCriteria : passwordHint); 
                    }

                    strengthString = Strings.PasswordStrengthNormal;
                }
                else
                {
                    strengthString = Strings.PasswordStrengthWeak;
                }
            }
            else if (strength <= 5)
            {
                strengthString = Strings.PasswordStrengthNormal;
            }
            else
            {
                strengthString = Strings.PasswordStrengthStrong;
            }

            PasswordHint = passwordHint;
            return strengthString;
        }
        #endregion
        /// <summary>
        /// Requires a non-empty first name, password and verify-email value, and an email that is
        /// non-empty and passes Utils.IsValidEmail.
        /// </summary>
        public bool ValidateFields()
        {
            if (String.IsNullOrEmpty(NewUser.FirstName)
                || Utils.IsValidEmail(NewUser.Email) == false
                || String.IsNullOrEmpty(NewUser.Password)
                || String.IsNullOrEmpty(NewUser.VerifyEmail)
                || String.IsNullOrEmpty(NewUser.Email))
            {
                return false;
            }

            return true;
        }
    }
}
