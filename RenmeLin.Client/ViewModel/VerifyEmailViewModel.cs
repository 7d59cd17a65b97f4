/*
 * Confirms a user's email by calling the registration endpoint again with the stored credentials
 * and turning the reply into bindable flags. VerifyCommand sets IsBusy and hands the register
 * result to OnRegisterComplete. That method stores the Registration and sets CanProceed on
 * success, or sets IsError when the server reports the email as unconfirmed. ResendEmailCommand
 * asks for another verification mail only while no Registration is stored, and reports the outcome
 * through IsSent. OnViewLoadedCommand clears the busy and error flags when the view loads.
 */
using System;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using RenmeLin.Api;
using RenmeLin.Client.Ress;
using RenmeLin.Client.Models;
using RenmeLin.Common;
using RenmeLin.Models;
using RenmeLin.VPN;
using RenmeLin.Client;

namespace RenmeLin.Client.ViewModel
{
    public class VerifyEmailViewModel : ViewModelBase
    {

        #region View Notifications

        /// <summary>
        /// The <see cref="IsSent" /> property's name.
        /// </summary>
        public const string PropertyIsSent = "IsSent";

        /// <summary>
        /// The <see cref="CanProceed" /> property's name.
        /// </summary>
        public const string PropertyCanProceed = "CanProceed";

        /// <summary>
        /// The <see cref="IsError" /> property's name.
        /// </summary>
        public const string PropertyIsError = "IsError";

        #endregion

        /// <summary>
        /// Backing fields for the bindable flags. Each setter below raises PropertyChanged only
        /// when the value actually changes, so assigning the same value again stays silent.
        /// </summary>
        private bool _isSent = false;
        private bool _canProceed = false;
        private bool isBusy = false;
        private bool _isError = false;

        public bool IsSent
        {
            get
            {
                return this._isSent;
            }
            set
            {
                if (this._isSent != value)
                {
                    this._isSent = value;
                    this.RaisePropertyChanged(VerifyEmailViewModel.PropertyIsSent);
                }
            }
        }

        public bool CanProceed
        {
            get
            {
                return this._canProceed;
            }
            set
            {
                if (this._canProceed != value)
                {
                    this._canProceed = value;
                    this.RaisePropertyChanged(VerifyEmailViewModel.PropertyCanProceed);
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            set
            {
                if (this.isBusy != value)
                {
                    this.isBusy = value;
                    // Raised with a literal name because no name constant is declared for this
                    // property.
                    this.RaisePropertyChanged("IsBusy");
                }
            }
        }

        public bool IsError
        {
            get
            {
                return this._isError;
            }
            set
            {
                if (this._isError != value)
                {
                    this._isError = value;
                    this.RaisePropertyChanged(VerifyEmailViewModel.PropertyIsError);
                }
            }
        }

        public RelayCommand VerifyCommand { get; private set; }
        public RelayCommand OnViewLoadedCommand { get; private set; }
        public RelayCommand ResendEmailCommand { get; private set; }

        /// <summary>
        /// Set only by OnRegisterComplete on a non-FAILURE reply. While it is null,
        /// ResendEmailCommand is allowed to send.
        /// </summary>
        public Registration Registration { get; set; }

        /// <summary>
        /// Initializes a new instance of the VerifyEmailViewModel class.
        /// </summary>
        public VerifyEmailViewModel()
        {
            // The fields already start false, so these assignments raise no change notifications.
            CanProceed = false;
            IsError = false;
            IsSent = false;

            VerifyCommand = new RelayCommand(() =>
                {
                    IsBusy = true;
                    RenmeLinClient client = new RenmeLinClient();
                    // Credentials are read from the values stored under STORE_USER and STORE_PASS.
                    // The continuation passes the finished task's result to OnRegisterComplete.
                    client.Register(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"), 0)
                    .ContinueWith((task) =>
                    {
                        this.OnRegisterComplete(task.Result);
                    });
                });

            OnViewLoadedCommand = new RelayCommand(() =>
                {
                    // Resets only the busy and error flags; CanProceed, IsSent and Registration
                    // keep whatever an earlier visit left.
                    IsBusy = false;
                    IsError = false;
                });

            ResendEmailCommand = new RelayCommand(() =>
                {
                    // A resend is requested only while no Registration has been received. After
                    // OnRegisterComplete stores one, this command does nothing.
                    if (this.Registration == null)
                    {
                        IsBusy = true;
                        RenmeLinClient client = new RenmeLinClient();
                        client.ResendVerificationEmail(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"))
                            .ContinueWith((task) =>
                                {
                                    // The continuation runs whenever the request task ends; the
                                    // mail is shown as sent only when the request went through.
                                    IsSent = task.Result.Result;
                                    IsBusy = false;
                                });
                    }
                    
                });
        }

        /// <summary>
        /// IsBusy is cleared first, so the view unblocks for every reply. A null Result changes
        /// nothing else. Status is compared exactly with FAILURE, so any other status, including an
        /// empty one, counts as success. A FAILURE whose message lacks the unconfirmed-email text
        /// leaves IsError and CanProceed as they were.
        /// </summary>
        private void OnRegisterComplete(TBHttpResult<Registration> response)
        {
            Logger.Log("VerifyEmail OnRegisterComplete");
            IsBusy = false;
            if (response.Result != null)
            {
                Logger.Log("OnRegisterComplete Status: " + response.Result.Status);
                if (response.Result.Status == "FAILURE")
                {
                    // String.Contains is ordinal and case-sensitive, so only this exact wording
                    // sets IsError.
                    if (response.Result.Message.Contains("Email has not been confirmed"))
                    {
                        IsError = true;
                    }
                }
                else
                {
                    this.Registration = response.Result;
                    IsError = false;
                    CanProceed = true;
                }
            }
        }
    }
}
