/*
 * Runs a three-page wizard shown after a diagnosis: a solution page, an uninstall page for
 * conflicting apps, and a report page. _position records the current page, and the Next and Back
 * handlers pick the target page from _position and _appConflicts. _appConflicts is set when a
 * "DIAGNOSE_COMPLETED" string arrives through the MvvmLight Messenger. Each page method reads the
 * current page from GetCurrentContent before it overwrites _position, resets the dots and titles,
 * and then runs a slide animation. Later messages report uninstall and report results by swapping
 * panels inside the current page.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Client.Ress;
using RenmeLin.Client.ViewModel;

namespace RenmeLin.Client.Views.UserControls
{
    public partial class DiagnoseComplete : OnBoardControl
    {
        /// <summary>
        /// True only when the last "DIAGNOSE_COMPLETED" found at least one conflict in the view
        /// model; it decides whether the uninstall page is part of the Next/Back path.
        /// </summary>
        private bool _appConflicts;
        /// <summary>
        /// Current page: 0 is solution, 1 is uninstall, 2 is report; starts at 0.
        /// </summary>
        private Int32 _position;
        /// <summary>
        /// The dot images are created in Loaded, so the hover handlers see null here until the
        /// control has loaded.
        /// </summary>
        private BitmapImage imgDotInactive;
        private BitmapImage imgDotActive;
        private BitmapImage imgDotHover;

        public DiagnoseComplete()
        {
            InitializeComponent();

            Loaded += DiagnoseComplete_Loaded;
        }

        void DiagnoseComplete_Loaded(Object sender, RoutedEventArgs e)
        {
            imgDotInactive = new BitmapImage(new Uri("../../Assets/window_meetyourbear_dot.png", UriKind.Relative));
            imgDotActive = new BitmapImage(new Uri("../../Assets/window_meetyourbear_dot_active.png", UriKind.Relative));
            imgDotHover = new BitmapImage(new Uri("../../Assets/window_meetyourbear_dot_over.png", UriKind.Relative));

            // Registers this control as a string-message recipient; BeginInvoke moves the handling
            // onto this control's UI thread whatever thread sent the message.
            Messenger.Default.Register<String>(this, (param) =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    switch (param)
                    {
                        case "DIAGNOSE_COMPLETED":
                            // If DataContext is not a DiagnoseViewModel, nothing changes and
                            // _appConflicts keeps its previous value.
                            var viewModel = DataContext as DiagnoseViewModel;

                            if (viewModel != null)
                            {
                                if (viewModel.LstConflicts != null && viewModel.LstConflicts.Count > 0)
                                {
                                    // The second dot is shown only when there are conflicts, so
                                    // the number of dots matches the pages the wizard will visit.
                                    imgDot2.Visibility = Visibility.Visible;
                                    _appConflicts = true;
                                }
                                else
                                {
                                    imgDot2.Visibility = Visibility.Collapsed;
                                    _appConflicts = false;
                                }
                            }
                            break;

                        case "DIAGNOSE_UNINSTALL_COMPLETE":
                            // Slides the result panel in over the uninstall panel inside the same
                            // page, using the forward storyboard.
                            Anim(uninstall, uninstallOk, true);
                            break;

                        case "DIAGNOSE_UNINSTALL_FAILED":
                            Anim(uninstall, uninstallFailed, true);
                            break;

                        case "DIAGNOSE_REPORT_SENT":
                            Anim(report, reportSent, true);
                            // Once a report result arrives, Back and Send are hidden, which leaves
                            // only Close.
                            btnBack.Visibility = Visibility.Collapsed;
                            btnSendReport.Visibility = Visibility.Collapsed;
                            titleReport.Text = Strings.DiagnoseReportSentTitle;
                            break;

                        case "DIAGNOSE_REPORT_FAILED":
                            Anim(report, reportFailed, true);
                            btnBack.Visibility = Visibility.Collapsed;
                            btnSendReport.Visibility = Visibility.Collapsed;
                            titleReport.Text = Strings.DiagnoseBearWithUs;
                            break;
                    }
                }));
            });
        }

        #region Event_Handlers

        void OnDotOverEnter(Object sender, MouseEventArgs e)
        {
            var dot = sender as Image;
            
            // Compares against the source's string form, so the dot of the active page keeps its
            // active image and only the other dots switch between hover and inactive.
            if (dot.Source.ToString().Contains("dot_active") == false)
            {
                dot.Source = imgDotHover;
            }
        }

        void OnDotOverLeave(Object sender, MouseEventArgs e)
        {
            var dot = sender as Image;

            if (dot.Source.ToString().Contains("dot_active") == false)
            {
                dot.Source = imgDotInactive;
            }
        }

        /// <summary>
        /// From page 0, Next goes to the uninstall page when there are conflicts and otherwise to
        /// the report page; from page 1 it goes to the report page. For example, with no conflicts,
        /// page 0 leads to page 2.
        /// </summary>
        void Button_Click(Object sender, RoutedEventArgs e)
        {
            if (_position == 0)
            {
                if (_appConflicts)
                {
                    GoToUninstallPage(true);
                }
                else
                {
                    GoToReportPage(true);
                }
            }
            else
            {
                GoToReportPage(true);
            }

            // Every forward move lands on page 1 or 2, so Back is always made available
            // afterwards.
            btnBack.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// From page 1, Back returns to the solution page; from page 2 it returns to the uninstall
        /// page only when there are conflicts, otherwise to the solution page.
        /// </summary>
        void Button_Back_Click(Object sender, RoutedEventArgs e)
        {
            if (_position == 1)
            {
                GoToSolutionPage();
            }
            else
            {
                if (_appConflicts)
                {
                    GoToUninstallPage(false);
                }
                else
                {
                    GoToSolutionPage();
                }
            }

            // Undoes the report page's button layout: Next comes back, and Close and Send are
            // hidden.
            btnNext.Visibility = Visibility.Visible;
            btnClose.Visibility = Visibility.Collapsed;
            btnSendReport.Visibility = Visibility.Collapsed;
        }

        //
        // Close complete window
        //
        void Button_Close_Click(Object sender, RoutedEventArgs e)
        {
            Messenger.Default.Send<String>("DIAGNOSE_CLOSE");
        }

        #endregion

        #region Anim_Panel

        //
        // Activate current connection solution
        //
        void GoToSolutionPage()
        {
            var source = GetCurrentContent();

            PrepareAnimation();

            // next is false here, so the back storyboard plays.
            Anim(source, content1, false);
            imgDot1.Source = imgDotActive;
            titleComplete.Visibility = Visibility.Visible;
            btnBack.Visibility = Visibility.Collapsed;
            _position = 0;
        }

        //
        // Activate new page uninstall candidates detected
        //
        void GoToUninstallPage(Boolean next)
        {
            var source = GetCurrentContent();

            PrepareAnimation();

            Anim(source, content2, next);
            imgDot2.Source = imgDotActive;
            titleConflicts.Visibility = Visibility.Visible;
            _position = 1;
        }

        //
        // Activate report/assessment page
        //
        void GoToReportPage(Boolean next)
        {
            var source = GetCurrentContent();

            PrepareAnimation();

            Anim(source, content3, next);
            imgDot3.Source = imgDotActive;

            titleReport.Visibility = Visibility.Visible;
            btnClose.Visibility = Visibility.Visible;
            btnSendReport.Visibility = Visibility.Visible;
            btnNext.Visibility = Visibility.Collapsed;

            // The report is regenerated each time the report page is entered, including when it is
            // entered again after going Back.
            var viewModel = DataContext as DiagnoseViewModel;

            if (viewModel != null)
            {
                viewModel.GenerateReport();
            }

            _position = 2;
        }

        //
        // Start 2 page animation
        //
        void Anim(Object source, Object target, Boolean next)
        {
            // Both storyboards need at least four children: the incoming element is assigned to
            // children 0 and 2, and the outgoing element to children 1 and 3.
            Storyboard story = null;

            if (next)
            {
                story = Resources["StoryboardNextAnimation"] as Storyboard;
            }
            else
            {
                story = Resources["StoryboardBackAnimation"] as Storyboard;
            }

            story.Children[0].SetValue(Storyboard.TargetProperty, target);
            story.Children[1].SetValue(Storyboard.TargetProperty, source);
            story.Children[2].SetValue(Storyboard.TargetProperty, target);
            story.Children[3].SetValue(Storyboard.TargetProperty, source);

            story.Begin();
        }

        //
        // Find current page
        //
        Object GetCurrentContent()
        {
            // Any value outside 0 to 2 is treated as the solution page.
            switch (_position)
            {
                case 0:
                    return content1;

                case 1:
                    return content2;

                case 2:
                    return content3;

                default:
                    return content1;
            }
        }

        //
        // Prepare animation
        //
        void PrepareAnimation()
        {
            // Resets every dot, including the one that may be hidden, and every title; the caller
            // then marks exactly one page as active.
            imgDot1.Source = imgDot3.Source = imgDot2.Source = imgDotInactive;
            titleConflicts.Visibility = Visibility.Collapsed;
            titleComplete.Visibility = Visibility.Collapsed;
            titleReport.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
