/*
 * Onboarding step whose back button raises the back event with null arguments; any navigation that
 * follows is up to the subscriber of that event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for DiagnoseFeedback.xaml
    /// </summary>
    public partial class DiagnoseFeedback : OnBoardControl
    {
        public DiagnoseFeedback()
        {
            InitializeComponent();
        }

        private void Button_Back_Click(object sender, EventArgs e)
        {
            RaiseBackPressed(null);
        }
    }
}
