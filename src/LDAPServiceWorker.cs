/*
 * Drives the room sync on one background thread. Start(true) clears the stop event and starts a
 * thread that runs a Sync pass to its end and then waits up to 4 hours on that event before the
 * next pass. Start(false) sets the event and joins the thread. Each pass reads the settings file
 * beside the exe, loads users from CSV or LDAP, lists the rooms, creates the missing rooms and
 * then deletes the unmatched ones. An exception in a pass is logged and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TALRETRA.LDAPSync.APIClass;
using TALRETRA.LDAPSync.Helpers;

namespace TALRETRA.LDAPSync
{
    /// <summary>
    /// Runs the sync on a background thread: one pass at once, then one every 4 hours, until
    /// Start(false) stops it.
    /// </summary>
    public static class LDAPServiceWorker
    {
        private static readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        private static Thread workerThread;

        public static void Start(bool start)
        {
            if (start)
            {
                // Without this Reset, a restart after Start(false) would find the event still set
                // and end after its first pass.
                stopRequested.Reset();
                // IsBackground lets the process exit during a pass or a wait even if Start(false)
                // is never called.
                workerThread = new Thread(Run) { IsBackground = true };
                workerThread.Start();
            }
            else
            {
                stopRequested.Set();
                // Set only ends the wait between passes, so Join returns only after a running pass
                // finishes. The ?. covers a stop that comes before any start.
                workerThread?.Join();
            }
        }

        private static void Run()
        {
            do
            {
                try
                {
                    // Wait blocks this thread for the whole pass and wraps its failure in an
                    // AggregateException, which is why GetBaseException is used below.
                    Sync().Wait();
                }
                catch (Exception ex)
                {
                    LoggingHelper.logger.Info("Sync failed | " + ex.GetBaseException().Message);
                }
            }
            while (!stopRequested.WaitOne(TimeSpan.FromHours(4)));
        }

        /// <summary>
        /// One pass: creates a room for each user that has none and deletes each room whose name
        /// is no user's mail. Nothing is changed when the users or the rooms can't be read.
        /// </summary>
        public static async Task Sync()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = directory + @"TALRETRA.LDAPSync.exe.config" };
            Configuration syncConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // An empty CSVSource selects LDAP. The key itself must be present, because a missing
            // key gives a null entry and .Value then throws, which ends the pass.
            List<LDAPUser> users = string.IsNullOrEmpty(syncConfig.AppSettings.Settings["CSVSource"].Value)
                ? await LDAPClient.GetLDAPUsers()
                : await LDAPClient.GetCSVUsers();
            if (users == null)
            {
                LoggingHelper.logger.Info("Unable to read the users, nothing is synced");
                return;
            }
            List<GetConference> rooms = await AnywhereClient.GetConference();
            if (rooms == null)
            {
                LoggingHelper.logger.Info("Unable to read the rooms, nothing is synced");
                return;
            }

            foreach (LDAPUser user in users.Where(u => !rooms.Any(r => r.name == u.Mail)))
            {
                // Null and empty values are dropped below. A user with only Mail and MailPrefix
                // therefore gets two aliases, in this order.
                var aliases = new List<string> { user.Mail, user.MailPrefix, user.IpPhone, user.TelephoneNumber, user.Mobile };
                var room = new CreateConference
                {
                    name = user.Mail,
                    description = user.DisplayName,
                    pin = user.VmrHostPin,
                    guest_pin = user.VmrGuestPin,
                    aliases = aliases.Where(a => !string.IsNullOrEmpty(a)).ToList()
                };
                if (await AnywhereClient.CreateConference(room) != null)
                    LoggingHelper.logger.Info("Created room " + room.name);
                else
                    LoggingHelper.logger.Info("Failed to create room " + room.name);
            }

            // This uses the room list read before the creations, so rooms created in this pass are
            // never candidates for deletion.
            foreach (GetConference room in rooms.Where(r => !users.Any(u => u.Mail == r.name)))
            {
                // A failed create or delete is only logged. The pass continues, and the next pass
                // finds the same difference again.
                if (await AnywhereClient.DeleteConference(room.id) != null)
                    LoggingHelper.logger.Info("Deleted room " + room.name);
                else
                    LoggingHelper.logger.Info("Failed to delete room " + room.name);
            }
        }
    }
}
