/*
 * Receives the events the maintenance service pushes over the duplex channel and forwards them to
 * view models found through the application's "Locator" resource. Every handler catches and drops
 * all exceptions, so no failure in a view model travels back to the service.
 */
using System.ServiceModel;
using System.Windows;

using RenmeLin.Client.ViewModel;
using RenmeLin.Maintenance;
using RenmeLin.Models;

namespace RenmeLin.Client.Lib
{
    /// <summary>
    /// With Multiple concurrency and no synchronization context, callbacks run on WCF threads,
    /// possibly at the same time, and are not marshaled to the UI thread.
    /// </summary>
    [CallbackBehavior(IncludeExceptionDetailInFaults = true, 
                        ConcurrencyMode = ConcurrencyMode.Multiple,
                        UseSynchronizationContext = false)]
    public class MaintenanceServiceCallback : IMaintenanceServiceCallback
    {
        /// <summary>
        /// Looked up again on every access. It is null when there is no current Application.
        /// </summary>
        public ViewModelLocator Locator
        {
            get
            {
                if (Application.Current != null)
                {
                    return Application.Current.Resources["Locator"] as ViewModelLocator;
                }
                return null;
            }
        }

        public void OnVPNStatusChangedEvent(VPNStatus status)
        {
            try
            {
                if (Locator != null && Locator.MainViewModel != null)
                {
                    Locator.MainViewModel.OnVPNStatusChangedEvent(status);
                    // The diagnose view model gets status changes only while it is busy.
                    if (Locator.DiagnoseViewModel.IsBusy)
                    {
                        Locator.DiagnoseViewModel.OnVPNStatusChangedEvent(status);
                    }
                }
            }
            catch { }
        }

        public void OnByteCountReceivedEvent(string byteCount)
        {
            try
            {
                if (Locator != null && Locator.MainViewModel != null)
                {
                    Locator.MainViewModel.OnByteCountReceivedEvent(byteCount);
                }
            }
            catch { }
        }

        public void OnDefaultVPNChanged(VPNServer server)
        {
            try
            {
                if (Locator != null && Locator.MainViewModel != null)
                {
                    Locator.MainViewModel.OnDefaultVPNChanged(server);
                }
            }
            catch { }
        }
    }
}
