/*
 * Test window that animates a numeric counter. Every 400 ms a DispatcherTimer tick raises the
 * value shown in txtNbAnalytics by a random step and plays the StoryboardCounter resource; when
 * the storyboard completes, the new value is copied back. The timer starts when the window loads
 * and stops when it closes. txtNbAnalytics must hold a parsable integer, since every tick parses
 * it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenmeLin.Common;
using RenmeLin.VPN;
using RenmeLin.Client;
using RenmeLin.Models;
using System.Windows.Threading;
using RenmeLin.Client.ViewModel;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Interop;
using RenmeLin.Client.Ress;
using RenmeLin.Client.Lib;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using RenmeLin.Client.Models;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Api;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace RenmeLin.Client.Views
{
    /// <summary>
    /// Interaction logic for CounterTest.xaml
    /// </summary>
    public partial class CounterTest : Window
    {
        private int countAnimations = 0;
        
        public CounterTest()
        {
            InitializeComponent();
            Loaded += CounterTest_Loaded;
        }

        void CounterTest_Loaded(object sender, RoutedEventArgs e)
        {
            var timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 400);
            timer.Tick += timer_Tick;
            timer.Start();
            // Stopping on Closed keeps ticks from touching the controls of a closed window.
            Closed += (s, args) => timer.Stop();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // Random is seeded from the current millisecond, and Next excludes its upper bound, so
            // each step is 1 to 9.
            launchAnimation(int.Parse(this.txtNbAnalytics.Text) + new Random(DateTime.Now.Millisecond).Next(1, 10));
        }

        private void launchAnimation(int newCounter)
        {
            this.txtNbAnalytics.Opacity = 0;
            // The next value is computed from the current text with its own random step of 1 to 9.
            // For text 120 and a step of 4 it becomes 124.
            this.txtNbAnalyticsNew.Text = (int.Parse(this.txtNbAnalytics.Text) + new Random(DateTime.Now.Millisecond).Next(1, 10)).ToString();

            Storyboard storyboard = this.Resources["StoryboardCounter"] as Storyboard;
            // Detaching before attaching keeps exactly one Completed handler, however many times
            // the animation runs.
            storyboard.Completed -= story_Completed;
            storyboard.Completed += story_Completed;
            storyboard.Begin();
            countAnimations++;
        }

        void story_Completed(object sender, EventArgs e)
        {
            // Commits the new value, then resets the render transforms: the new text 15 units
            // below its place and the previous text at its place, ready for the next run.
            this.txtNbAnalytics.Text = this.txtNbAnalyticsNew.Text;

            this.txtNbAnalyticsNew.RenderTransform = new TranslateTransform(0, 15); ;
            this.txtNbAnalyticsPrevious.Text = this.txtNbAnalyticsNew.Text;
            this.txtNbAnalyticsPrevious.RenderTransform = new TranslateTransform(0, 0); ;
        }
    }
}
