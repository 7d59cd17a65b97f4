/*
 * Acts on the first command-line argument only and ignores the rest. Registration and removal run
 * sc.exe as a child process and wait for it to exit. Starting and stopping go through
 * ServiceController, which waits up to 30 seconds for the target state. Any exception thrown
 * inside Main, including such a timeout or a service that is not installed, is logged and not
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using RenmeLin.Common;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// -install and -start install the Windows service when missing and start it, -restart
    /// restarts it, -uninstall removes it; without a switch the program runs as the service.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // With no arguments FirstOrDefault gives null, which falls to default, as does any
                // unknown switch, so both run the process as the service itself.
                switch (args.FirstOrDefault())
                {
                    case "-install":
                    case "-start":
                        // The service is found by name among all installed services. When it
                        // already exists, create is skipped, so a repeated -install or -start only
                        // makes sure it is running.
                        if (!ServiceController.GetServices().Any(s => s.ServiceName == MaintenanceWindowsService.NAME))
                            Sc(string.Format("create {0} binPath= \"\\\"{1}\\\"\" start= auto DisplayName= \"EvdaLix Maintenance\"", MaintenanceWindowsService.NAME, Assembly.GetExecutingAssembly().Location));
                        StartService();
                        break;
                    case "-restart":
                        // StopService does nothing on a service that is already stopped, so
                        // -restart also starts a stopped service.
                        StopService();
                        StartService();
                        break;
                    case "-uninstall":
                        StopService();
                        Sc("delete " + MaintenanceWindowsService.NAME);
                        break;
                    default:
                        ServiceBase.Run(new MaintenanceWindowsService());
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        static void Sc(string arguments)
        {
            // The window is hidden and sc's output and exit code are not read. This only blocks
            // until sc finishes.
            using (var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
            }
        }

        static void StartService()
        {
            using (var service = new ServiceController(MaintenanceWindowsService.NAME))
            {
                // Start on a service that is already running would throw, so the check makes
                // repeated starts harmless.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    // If the service is not running after 30 seconds this throws, and Main's catch
                    // logs it.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
        }

        static void StopService()
        {
            using (var service = new ServiceController(MaintenanceWindowsService.NAME))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
        }
    }
}
