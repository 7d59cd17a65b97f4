/*
 * Shows a progress bar for a running diagnosis and moves the onboarding flow forward when a
 * "DIAGNOSE_COMPLETED" message arrives. Progress comes from PropertyChanged on the
 * DiagnoseViewModel taken from DataContext in Loaded. The back button first reverts the main
 * connection toggle if it is flicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Client.ViewModel;

namespace RenmeLin.Client.Views.UserControls
{
    public partial class DiagnoseProgress : OnBoardControl
    {
        /// <summary>
        /// Set in Loaded without a type check, so DataContext must already be a DiagnoseViewModel
        /// when the control loads.
        /// </summary>
        private DiagnoseViewModel viewModel;

        public DiagnoseProgress()
        {
            InitializeComponent();

            Loaded += DiagnoseProgress_Loaded;
        }

        void DiagnoseProgress_Loaded(Object sender, RoutedEventArgs e)
        {
            viewModel = DataContext as DiagnoseViewModel;
            viewModel.PropertyChanged += viewModel_PropertyChanged;

            Messenger.Default.Register<String>(this, (param) =>
            {
                switch (param)
                {
                    case "DIAGNOSE_COMPLETED":
                        // The message may arrive off the UI thread, so the page change is queued
                        // on the application dispatcher.
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            RaiseNextPressed(null);
                        }));
                        break;
                }
            });
        }

        void viewModel_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "DiagnosticProgress":
                    // The target value is scaled as DiagnosticProgress * 100 / 8; for example,
                    // step 4 animates the bar to 50.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        //
                        // Animate new progress
                        //
                        DoubleAnimation animation = new DoubleAnimation(viewModel.DiagnosticProgress * 100 / 8, new Duration(new TimeSpan(0, 0, 0, 0, 400)));
                        // SnapshotAndReplace starts the new animation from the bar's current
                        // animated value, so rapid updates glide without jumping back.
                        progressBar.BeginAnimation(ProgressBar.ValueProperty, animation, HandoffBehavior.SnapshotAndReplace);
                    }));
                    break;

                case "Status":
                    // On completion the bar is driven to 100 regardless of the last step value.
                    if (viewModel.Status == DiagnoseStatus.Completed)
                    {
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            //
                            // Animate complete progress
                            //
                            DoubleAnimation animation = new DoubleAnimation(100, new Duration(new TimeSpan(0, 0, 0, 0, 400)));
                            progressBar.BeginAnimation(ProgressBar.ValueProperty, animation, HandoffBehavior.SnapshotAndReplace);
                        }));
                    }
                    break;
            }
        }

        #region Event_Handlers

        void Button_Click(Object sender, RoutedEventArgs e)
        {
            // The locator is read from application resources; when IsFlicked is true, the toggle
            // command is run once to switch the connection back before leaving.
            var vml = Application.Current.Resources["Locator"] as ViewModelLocator;

            if (vml.MainViewModel.IsFlicked == true)
            {
                //
                // Revert connection status
                //
                vml.MainViewModel.ToggleConnCommand.Execute(null);
            }

            RaiseBackPressed(null);
        }

        #endregion
    }
}
