using System;
using System.ServiceModel;
using System.ServiceProcess;
using RenmeLin.Common;
using RenmeLin.Maintenance.Lib;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// The Windows service EvdaLixMaintenance: hosts MaintenanceService on the client's channel
    /// and runs the network monitor.
    /// </summary>
    public class MaintenanceWindowsService : ServiceBase
    {
        public const string NAME = "EvdaLixMaintenance";
        private const string ADDRESS = "net.pipe://localhost/evdalix/maintenance";

        private readonly MaintenanceService _service = new MaintenanceService();
        private ServiceHost _host;

        public MaintenanceWindowsService()
        {
            ServiceName = NAME;
        }

        protected override void OnStart(string[] args)
        {
            _host = new ServiceHost(_service);
            _host.AddServiceEndpoint(typeof(IMaintenanceService), MaintenanceSettings.BINDING, ADDRESS);
            _host.Open();
            Logger.Log("Maintenance service listening on " + ADDRESS, Logger.LogType.Init);
            NetworkMonitor.GetInstance().Start();
        }

        /// <summary>
        /// The user's proxy setting is given back before the host goes.
        /// </summary>
        protected override void OnStop()
        {
            NetworkMonitor.GetInstance().Stop();
            _service.StopProxy();
            _service.StopDnsProxy();
            _host.Close();
        }
    }
}
