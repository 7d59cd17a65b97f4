/*
 * Moves the onboarding flow forward once the VerifyEmailViewModel in DataContext reports
 * CanProceed as true, raising the next event on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using RenmeLin.Client.Ress;
using RenmeLin.Client.ViewModel;

namespace RenmeLin.Client.Views.UserControls
{
    public partial class VerifyEmail : OnBoardControl
    {
        private VerifyEmailViewModel viewModel;

        public VerifyEmail()
        {
            InitializeComponent();

            Loaded += VerifyEmail_Loaded;
        }

        void VerifyEmail_Loaded(Object sender, RoutedEventArgs e)
        {
            // Unhooks itself so the setup runs on the first load only.
            Loaded -= VerifyEmail_Loaded;

            viewModel = DataContext as VerifyEmailViewModel;
            // Removing before adding keeps at most one subscription from this handler.
            viewModel.PropertyChanged -= viewModel_PropertyChanged;
            viewModel.PropertyChanged += viewModel_PropertyChanged;
        }

        void viewModel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CanProceed":
                    if (viewModel.CanProceed == true)
                    {
                        // Runs the callback directly when already on the UI thread and queues it
                        // there otherwise.
                        GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            // Raise complete event
                            RaiseNextPressed(e);
                        });
                    }
                    break;
            }
        }
    }
}
