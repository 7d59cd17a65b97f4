/*
 * Plays a 29-frame loading animation by stacking one image per frame in gridLayout and, on every
 * 80 ms DispatcherTimer tick, hiding the current frame and showing the next. The IsLoading
 * dependency property drives it: true makes the grid opaque and starts the timer, false hides the
 * grid and stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RenmeLin.Client.Views.UserControls
{
    public partial class LoadingDiagnose : UserControl
    {
        /// <summary>
        /// Defaults to false, and the change callback runs only when the value actually changes, so
        /// the animation starts only when IsLoading is first set to true.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register("IsLoading", typeof(Boolean), typeof(LoadingDiagnose), new PropertyMetadata(false, OnIsLoadingPropertyChanged));

        private DispatcherTimer _timer;
        /// <summary>
        /// Index into gridLayout.Children of the frame currently shown; it is kept across stop and
        /// start, so playback resumes where it paused.
        /// </summary>
        private Int32 _index = 1;
        private Grid grid;

        public Boolean IsLoading
        {
            get { return (Boolean)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        /// <summary>
        /// Looks up "gridLayout" by name on the first change only and caches it in grid.
        /// </summary>
        private static void OnIsLoadingPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            // Get reference of grid only once
            if (((LoadingDiagnose)source).grid == null)
            {
                ((LoadingDiagnose)source).grid = ((UserControl)source).FindName("gridLayout") as Grid;
            }

            if ((Boolean)e.NewValue == true)
            {
                ((LoadingDiagnose)source).grid.Opacity = 1;
                ((LoadingDiagnose)source).StartAnimation();
            }
            else
            {
                ((LoadingDiagnose)source).grid.Opacity = 0;
                ((LoadingDiagnose)source).StopAnimation();
            }
        }

        public LoadingDiagnose()
        {
            InitializeComponent();

            //
            // Load all frames
            //
            for (Int32 i = 1; i <= 29; i++)
            {
                // Frame file names are zero-padded by the "00" format (1 becomes "01"); every
                // frame starts fully transparent.
                gridLayout.Children.Add(new Image
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Opacity = 0,
                    Source = new BitmapImage(new Uri(String.Format("/Assets/diagnose{0}.png", i.ToString("00")), UriKind.Relative)),
                    Name = "image" + i
                });
            }
        }


        void StartAnimation()
        {
            // The timer is created and its Tick handler attached only once, and the same timer is
            // restarted on later starts.
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = new TimeSpan(0, 0, 0, 0, 80);
                _timer.Tick += timer_Tick;
            }

            _timer.Start();
        }

        void timer_Tick(Object sender, EventArgs e)
        {
            //
            // Toggle frames
            //
            var current = gridLayout.Children[_index] as Image;
            // Increments the index and wraps it modulo 29; for example, 28 becomes 0, so the
            // animation loops.
            _index = (_index += 1) % 29;
            var next = gridLayout.Children[_index] as Image;

            current.Opacity = 0;
            next.Opacity = 1;
        }

        void StopAnimation()
        {
            // Stop is called only when the timer exists and is running.
            if (_timer != null && _timer.IsEnabled == true)
            {
                _timer.Stop();
            }
        }
    }
}
