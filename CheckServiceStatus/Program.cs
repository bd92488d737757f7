/*
 * Starts one fixed Windows service and waits up to ten seconds for it to report Running, writing
 * start, status and error lines to the same log file; failures are logged, not thrown.
 */
using System;
using System.ServiceProcess;
using StaticTools;
namespace CheckServiceStatus
{
    class Program
    {
        static void Main(string[] args)
        {
            Tools.ShowLog("CheckServiceStatus start", fileName:"_CheckServiceStatus");
            StartService("BRIVERIA KB Lock Service", 10000);
            Tools.ShowLog("CheckServiceStatus end", fileName: "_CheckServiceStatus");
        }

        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                // Reading Status queries the service manager, so a service that does not exist
                // throws here, before Start is reached.
                Tools.ShowLog($"service status:{service.Status.ToString()}", fileName: "_CheckServiceStatus");
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Start runs whatever status was logged, so an already running service throws
                // InvalidOperationException, which is logged below.
                service.Start();
                // If Running is not reached within the timeout, this throws a TimeoutException,
                // which the catch also logs.
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Tools.ShowLog($"StartService ex:{ex.Message}", fileName: "_CheckServiceStatus");
            }
        }
    }
}
