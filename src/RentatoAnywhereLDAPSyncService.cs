/*
 * Hosts the sync as a service. OnStart calls StartTjeneste, which runs
 * LDAPServiceWorker.Start(true), and OnStop writes a stop banner to Trace and calls
 * LDAPServiceWorker.Start(false). OnDebug calls OnStart directly, so a console run follows the
 * same start path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace TALRETRA.LDAPSync
{
    public class RentatoAnywhereLDAPSyncService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public RentatoAnywhereLDAPSyncService()
        {
            
            InitializeComponent();
        }

        // Only to help us debug 
        public void OnDebug()
        {
            // args is null here; OnStart does not read it.
            OnStart(null);
        }

        public string StartTjeneste()
        {
            // Returns "OK" once Start(true) has returned; an exception from Start propagates to
            // OnStart.
            LDAPServiceWorker.Start(true);
            return "OK";
        }



        protected override void OnStart(string[] args)
        {
            string FaultOK = StartTjeneste();
            // Only the text "Error" takes the retry branch. Any other value, "OK" included, leaves
            // OnStart with nothing more to do.
            if (FaultOK == "OK")
            {
            }
            else if (FaultOK == "Error") //if something goes wrong, wait and try again..
            {
                int restartcouner = 1;
                // restartcouner runs through 1, 2 and 3, so there are three retries before the
                // process exits with code 1001.
                while (restartcouner < 4)
                {
                    Helpers.LoggingHelper.logger.Info("****************************************************************************************************************************************");
                    Helpers.LoggingHelper.logger.Info("Done Searching users for the " + restartcouner + " time / Restarting in 4 hours");
                    Helpers.LoggingHelper.logger.Info("****************************************************************************************************************************************");
                    restartcouner++;
                    int sleeptimer = 60000;
                    // Each retry waits 60000 ms, which is one minute, before calling StartTjeneste
                    // again, and its result is not checked.
                    System.Threading.Thread.Sleep(sleeptimer);
                    StartTjeneste();
                }
                Trace.WriteLine("****************************************************************************************************************************************");
                Trace.WriteLine("Service Stopped");
                Trace.WriteLine("****************************************************************************************************************************************");
                Trace.Flush();
                Environment.Exit(1001);
            }
        }

        protected override void OnStop()
        {
            Trace.WriteLine("****************************************************************************************************************************************");
            Trace.WriteLine("Service Stopped");
            Trace.WriteLine("****************************************************************************************************************************************");

            // Stopping goes through the same worker entry point as starting, with false instead of
            // true.
            LDAPServiceWorker.Start(false);
            // Flush writes out buffered trace output, so the stop banner is not lost when the
            // process ends.
            Trace.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
