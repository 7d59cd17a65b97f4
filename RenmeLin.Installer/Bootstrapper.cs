/*
 * Runs the installer's WPF interface inside the Burn engine. Run stores the instance and its
 * thread's dispatcher in static properties, subscribes to engine events, starts detection and then
 * pumps the dispatcher. When the RenmeLin.Setup package is detected, a window matching its state
 * is opened on that thread, or an uninstall starts with no window. Execute chains planning and
 * applying, and Exit ends the session.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using RenmeLin.Installer.Model;

[assembly: BootstrapperApplication(typeof(RenmeLin.Installer.Bootstrapper))]

namespace RenmeLin.Installer
{
    public class Bootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Holds the window most recently opened by ShowWindow. Hide and Show act on it, so a
        /// window must already have been shown.
        /// </summary>
        private static Window _window;
        private RelatedOperation _operation;

        /// <summary>
        /// Dispatcher of the thread that runs Run. Engine callbacks use it to move window work onto
        /// that thread.
        /// </summary>
        public static Dispatcher UIDispatcher { get; private set; }

        public static Bootstrapper Current { get; private set; }

        public static bool IsAvailable
        {
            get { return Current != null; }
        }

        public static void Hide()
        {
            UIDispatcher.BeginInvoke((Action) (() => { 
                _window.ShowInTaskbar = false;
                _window.Hide();
            }));            
        }

        public static void Show()
        {
            UIDispatcher.BeginInvoke((Action) (() => { 
                _window.ShowInTaskbar = true;
                _window.Show();
            }));            
        }

        /// <summary>
        /// With a running bootstrapper, this stops the dispatcher loop in Run and passes the cast
        /// result to the engine as its exit code. Otherwise it shuts down the WPF application.
        /// </summary>
        public static void Exit(ActionResult result)
        {
            if (IsAvailable)
            {
                UIDispatcher.InvokeShutdown();
                Current.Engine.Quit((int)result);                    
            }
            else
                Application.Current.Shutdown();
        }

        protected override void Run()
        {
            Current = this;
            UIDispatcher = Dispatcher.CurrentDispatcher;

            ResolveSource += Bootstrapper_ResolveSource;
            DetectPackageComplete += Bootstrapper_DetectPackageComplete;
            DetectRelatedBundle += Bootstrapper_DetectRelatedBundle;
            
            // Detect returns at once. The detect events arrive later, while Dispatcher.Run below
            // keeps this thread pumping until InvokeShutdown is called.
            Engine.Detect();
            Dispatcher.Run();
            // Reached only after the dispatcher has been shut down, for example when the shown
            // window closes.
            Engine.Quit(0);
        }

        private void Bootstrapper_ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            Logger.Log(string.Format("Bootstrapper_ResolveSource: {0} - {1}", e.PayloadId, e.DownloadSource));
            // A non-empty download source asks the engine to download the payload. Otherwise the
            // engine goes on with the source it already has.
            if (!string.IsNullOrEmpty(e.DownloadSource))
                e.Result = Result.Download;
            else
                e.Result = Result.Ok;
        }

        private void Bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Read by the Absent case below. If no related bundle is reported, the field keeps its
            // default value.
            _operation = e.Operation;
        }

        private void Bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            if (e.PackageId == "RenmeLin.Setup")
            {
                // Detection events are raised off the UI thread, so window creation is queued onto
                // UIDispatcher.
                UIDispatcher.BeginInvoke((Action) (() =>
                {
                    switch (e.State)
                    {
                        case PackageState.Present:
                            ShowWindow<UninstallWindow>();
                            break;

                        case PackageState.Obsolete:
                            // When launched for uninstall, an obsolete package is removed without
                            // showing any window.
                            if (Command.Action == LaunchAction.Uninstall)
                                Execute(LaunchAction.Uninstall);
                            else
                                ShowWindow<DowngradeWindow>();
                            break;

                        case PackageState.Absent:
                            if (_operation == RelatedOperation.MajorUpgrade)
                                ShowWindow<UpgradeWindow>();
                            else
                                ShowWindow<MainWindow>();
                            break;

                        default:
                            ShowWindow<MainWindow>();
                            break;
                    }
                }));
            }
        }

        private void ShowWindow<T>() where T : Window, new()
        {
            _window = new T();
            // Closing the window ends Dispatcher.Run in Run, which then quits the engine.
            _window.Closed += (s, args) => UIDispatcher.InvokeShutdown();
            _window.Show();
        }

        private void Execute(LaunchAction action)
        {
            // The handlers are attached before planning, so a successful plan starts Apply and the
            // end of Apply calls Exit.
            PlanComplete += Bootstrapper_PlanComplete;
            ApplyComplete += Bootstrapper_ApplyComplete;
            Engine.Plan(action);
        }

        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Exit(e.Status >= 0 ? ActionResult.Success : ActionResult.Failure);
        }

        private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A negative status is a failed HRESULT. In that case apply is not started and the
            // session ends with a failure.
            if (e.Status >= 0)
                Engine.Apply(IntPtr.Zero);
            else
                Exit(ActionResult.Failure);
        }
    }
}
