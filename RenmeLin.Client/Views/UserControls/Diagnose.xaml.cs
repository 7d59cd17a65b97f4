/*
 * An onboarding step that turns two button clicks into events for its host: one raises the
 * inherited next event and the other raises its own feedback event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for Diagnose.xaml
    /// </summary>
    public partial class Diagnose : OnBoardControl
    {
        // Events ...
        public delegate void FeedbackPressed(object sender, EventArgs e);

        public event  FeedbackPressed OnFeedbackPressed;

        protected void RaiseFeedbackPressed(EventArgs e)
        {
            // With no subscribers the event is null, so nothing is raised.
            if (OnFeedbackPressed != null)
            {
                OnFeedbackPressed(this, e);
            }
        }       

        // Constructors ...
        public Diagnose()
        {
            InitializeComponent();
        }

        // Methods ...
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Passes null event arguments, so handlers must not read them.
            RaiseNextPressed(null);
        }


        private void OnFeedback(object sender, RoutedEventArgs e)
        {
            // Also passes null, which reaches feedback handlers as their arguments.
            RaiseFeedbackPressed(null);
        }
    }
}
