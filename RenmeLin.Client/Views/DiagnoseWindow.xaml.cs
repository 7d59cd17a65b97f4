/*
 * Runs the diagnose wizard as five step controls in one window, with exactly one of them visible
 * at a time. Each step's event handler picks the next step through ShowStep, so moving forward or
 * back only changes visibility and each control keeps its own state. Once loaded, the window
 * listens on the default Messenger for close requests and for DiagnoseLog entries, which it
 * appends to the log box, and it handles both on the UI thread. Dragging with the left button
 * anywhere on the window moves it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using RenmeLin.Client.ViewModel;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for DiagnoseWindow.xaml
    /// Hosts the diagnose steps and shows one at a time: Diagnose, then Begin, Progress and
    /// Complete, or Feedback.
    /// </summary>
    public partial class DiagnoseWindow : Window
    {
        public DiagnoseWindow()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += DiagnoseWindow_MouseLeftButtonDown;
            // Messages sent before Loaded fires aren't received, since the Messenger registrations
            // are made there.
            this.Loaded += DiagnoseWindow_Loaded;
        }

        private void DiagnoseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // DIAGNOSE_CLOSE is sent to everyone by the steps and the view model,
            // MESS_WINDOW_CLOSE to this window by FeedbackViewModel, both maybe off the UI thread.
            Messenger.Default.Register<string>(this, (param) =>
            {
                if (param == "DIAGNOSE_CLOSE" || param == "MESS_WINDOW_CLOSE")
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this.Close();
                    });
                }
            });

            Messenger.Default.Register<DiagnoseLog>(this, (log) =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Each entry goes on its own line, and the box scrolls so the newest line
                    // stays in view.
                    txtLog.AppendText(log.Text + Environment.NewLine);
                    txtLog.ScrollToEnd();
                });
            });
        }

        private void DiagnoseWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, which this event ensures.
            this.DragMove();
        }

        private void ShowStep(UIElement step)
        {
            // All five are collapsed first, so whichever step was showing is hidden without being
            // tracked.
            ucDiagnose.Visibility = ucBegin.Visibility = ucProgress.Visibility = ucComplete.Visibility = ucFeedback.Visibility = Visibility.Collapsed;
            step.Visibility = Visibility.Visible;
        }

        private void OnDiagnoseNext(object sender, EventArgs e)
        {
            ShowStep(ucBegin);
        }

        private void OnFeedbackPressed(object sender, EventArgs e)
        {
            ShowStep(ucFeedback);
        }

        /// <summary>
        /// Back from Feedback returns to the first step, not to Begin.
        /// </summary>
        private void OnFeedbackBack(object sender, EventArgs e)
        {
            ShowStep(ucDiagnose);
        }

        private void OnBeginNext(object sender, EventArgs e)
        {
            ShowStep(ucProgress);
        }

        private void OnProgressBack(object sender, EventArgs e)
        {
            // Back from Progress returns to Begin, one step earlier.
            ShowStep(ucBegin);
        }

        private void OnProgressNext(object sender, EventArgs e)
        {
            ShowStep(ucComplete);
        }
    }
}
