using System.ServiceProcess;
using NLog;
using NLog.Fluent;
using NLog.Targets;
using TALRETRA.LDAPSync.Helpers;

namespace TALRETRA.LDAPSync
{
    static class Program
    {
        private static string _ServiceSync_errorMsg;
        public static string PexipSync_errorMsg
        {
            get { return _ServiceSync_errorMsg; }
            set { _ServiceSync_errorMsg = value; }
        }


        /// <summary>
        /// From a console, and under Mono (whose ServiceBase.Run does not run services), OnDebug
        /// runs the service in console mode and Sleep(-1) blocks forever. Started by the service
        /// control manager, ServiceBase.Run hands the service to it.
        /// </summary>
        static void Main()
        {
            Helpers.LoggingHelper.logger.Info("****************************************************************************************************************************************");
            Helpers.LoggingHelper.logger.Info("Service Started | Logging is enabled");
            Helpers.LoggingHelper.logger.Info("****************************************************************************************************************************************");

            if (System.Environment.UserInteractive || System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
            {
                var service = new RentatoAnywhereLDAPSyncService();
                service.OnDebug();
                System.Threading.Thread.Sleep(-1);
            }

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new RentatoAnywhereLDAPSyncService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
