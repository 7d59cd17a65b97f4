using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RenmeLin.Client.Lib
{

    /// <summary>
    /// Button whose template storyboard "StoryboardShine" animates the template part "image2". Both
    /// are looked up only when the template is applied.
    /// </summary>
    public class TBUpgradeButton : Button
    {
        Image imgShine;
        Storyboard storyboard;
        bool isRunning;
        bool shouldShine { get; set; } // this flag is necessary so upon first run when Button.OnApplyTemplate() is called, we will be able to run the Storyboard
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            imgShine = this.Template.FindName("image2", this) as Image;
            storyboard = this.Template.Resources["StoryboardShine"] as Storyboard;
            if (imgShine != null && storyboard != null && shouldShine)
            {
                Shine();
            }
        }

        public void StopShining()
        {
            // Also drops a request still waiting for the template.
            shouldShine = false;
            if (isRunning && storyboard != null && imgShine != null)
            {
                isRunning = false;
                storyboard.Stop(imgShine);
            }
        }

        public void Shine()
        {
            // isRunning keeps repeated calls from restarting a storyboard that is already running.
            if(!isRunning)
            {

                if (storyboard != null && imgShine != null)
                {
                    isRunning = true;
                    storyboard.Begin(imgShine);
                }
                else
                {
                    // The template parts are not found yet, so the request is remembered and
                    // OnApplyTemplate starts the animation once they exist.
                    shouldShine = true;
                }
            }
        }
    }
}
