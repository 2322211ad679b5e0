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
        /// OnDebug runs the service in console mode, and Sleep(-1) blocks forever, so
        /// ServiceBase.Run below is never reached.
        /// </summary>
        static void Main()
        {
            Helpers.LoggingHelper.logger.Info("****************************************************************************************************************************************");
            Helpers.LoggingHelper.logger.Info("Service Started | Logging is enabled");
            Helpers.LoggingHelper.logger.Info("****************************************************************************************************************************************");

            var vogg = new RentatoAnywhereLDAPSyncService();
            vogg.OnDebug();
            System.Threading.Thread.Sleep(-1);

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new RentatoAnywhereLDAPSyncService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
