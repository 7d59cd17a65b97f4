using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenmeLin.Client.Views.UserControls
{
    /// <summary>
    /// Interaction logic for CounterGrid.xaml
    /// </summary>
    public partial class CounterGrid : UserControl
    {
        private bool isRunningAnimation;

        public CounterGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The new value is shown at once. While an animation runs, no new one starts, and
        /// story_Completed copies the latest value. For example, 5, 6, 7 in quick succession play
        /// one animation that ends on 7.
        /// </summary>
        public void UpdateCounter(int newCount, bool animated = true)
        {
            txtNbAnalyticsNew.Text = newCount.ToString();
            if (animated && !isRunningAnimation)
                launchAnimation(newCount);
        }

        void launchAnimation(int newCounter)
        {
            //Animation will play upon the last update call. Until then, current animation will continue to be played.
            //Ensures user can't spam a button for a visual bug

            //Checks if animation for UpdateCounter is already running. Upon completion of animations,
            //normal and new text values are set equal

            // uses isRunningAnimation bool as checking tool
            isRunningAnimation = true;

            txtNbAnalytics.Opacity = 0;
            var story = Resources["StoryboardCounter"] as Storyboard;
            // Removing the handler before adding it keeps exactly one Completed handler across
            // repeated launches.
            story.Completed -= story_Completed;
            story.Completed += story_Completed;
            story.Begin();

        }

        void story_Completed(object sender, System.EventArgs e)
        {
            txtNbAnalytics.Text = txtNbAnalyticsNew.Text;

            // Puts the moving text blocks back at their starting offsets for the next run.
            txtNbAnalyticsNew.RenderTransform = new TranslateTransform(0, 15);

            txtNbAnalyticsPrevious.Text = txtNbAnalyticsNew.Text;
            txtNbAnalyticsPrevious.RenderTransform = new TranslateTransform(0, 0);

            isRunningAnimation = false;
        }
    }
}
