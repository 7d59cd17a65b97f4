/*
 * Onboarding screen that moves the flow forward: its start handler raises the OnBoardControl next
 * event, passing the click's event args through unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenmeLin.Client.Lib;
using RenmeLin.Common;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for TwitterPromo.xaml
    /// </summary>
    public partial class TwitterPromo : OnBoardControl
    {
        public TwitterPromo()
        {
            InitializeComponent();
        }

        private void OnStartClick(object sender, EventArgs e)
        {
            RaiseNextPressed(e);
        }

        private void OnTwitterClick(object sender, EventArgs e)
        {
        }
    }
}
