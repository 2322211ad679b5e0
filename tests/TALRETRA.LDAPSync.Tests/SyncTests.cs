/*
 * Runs whole sync passes end to end. The constructor starts the local Anywhere API once and
 * deletes every room on it, so each test begins with an empty room list. A test then edits the
 * settings, starts the service and polls the API until the room names match exactly. The tests
 * share the worker's static state and the settings file, which is why StandIns turns off parallel
 * test runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TALRETRA.LDAPSync.APIClass;
using Xunit;

namespace TALRETRA.LDAPSync.Tests
{
    /// <summary>
    /// The sync as Program.Main starts it: the service's OnDebug starts the worker, whose first
    /// pass brings the rooms on the Anywhere API stand-in in line with the users.
    /// </summary>
    public class SyncTests
    {
        public SyncTests()
        {
            StandIns.StartAnywhereApi();
            foreach (GetConference room in AnywhereClient.GetConference().Result)
                Assert.NotNull(AnywhereClient.DeleteConference(room.id).Result);
        }

        [Fact]
        public async Task CsvPassCreatesAndDeletesRoomsAndStopEndsTheWorker()
        {
            StandIns.SetSetting("CSVSource", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.csv"));
            // This room has no matching user, so the pass must delete it, which is why it is
            // absent from the awaited names.
            Assert.NotNull(await AnywhereClient.CreateConference(new CreateConference { name = "gone@example.com" }));

            new RentatoAnywhereLDAPSyncService().OnDebug();
            var rooms = StandIns.WaitForRooms("anna.berg@example.com", "bjorn.dahl@example.com", "carl.eide@example.com");

            // Pins and aliases from users.csv are kept as written. The aliases come in the
            // worker's order: Mail, MailPrefix, IpPhone, TelephoneNumber, Mobile.
            Assert.Equal("1234", (string)rooms["anna.berg@example.com"]["pin"]);
            Assert.Equal("5678", (string)rooms["anna.berg@example.com"]["guest_pin"]);
            Assert.Equal(new[] { "anna.berg@example.com", "anna.berg", "4101", "+4722334455", "+4791234567" }, rooms["anna.berg@example.com"]["aliases"].ToObject<string[]>());
            Assert.Matches("^[0-9]{4}$", (string)rooms["bjorn.dahl@example.com"]["pin"]);
            Assert.Matches("^[0-9]{4}$", (string)rooms["bjorn.dahl@example.com"]["guest_pin"]);
            Assert.Equal("2468", (string)rooms["carl.eide@example.com"]["pin"]);
            Assert.Matches("^[0-9]{4}$", (string)rooms["carl.eide@example.com"]["guest_pin"]);

            // The worker waits 4 hours for its next pass; the stop has to end that wait.
            var stop = Task.Run(() => LDAPServiceWorker.Start(false));
            // WhenAny returns the stop task only if it finishes within 10 seconds.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(10))));
        }

        [Fact]
        public void LdapPassCreatesRoomsForTheGroupsMembersInTheFilteredDomain()
        {
            StandIns.StartDirectory();
            // An empty CSVSource makes Sync read LDAP, and the filter keeps only example.com mail,
            // so the example.org member gets no room.
            StandIns.SetSetting("CSVSource", "");
            StandIns.SetSetting("VMRMailFilter", "example.com");

            new RentatoAnywhereLDAPSyncService().OnDebug();
            var rooms = StandIns.WaitForRooms("anna.berg@example.com", "bjorn.dahl@example.com");
            // The worker must be stopped before another test's OnDebug starts a new one on the
            // same static event and thread field.
            LDAPServiceWorker.Start(false);

            Assert.Equal("123456", (string)rooms["anna.berg@example.com"]["pin"]);
            Assert.Equal("654321", (string)rooms["anna.berg@example.com"]["guest_pin"]);
            Assert.Matches("^[0-9]{4}$", (string)rooms["bjorn.dahl@example.com"]["pin"]);
            Assert.Matches("^[0-9]{4}$", (string)rooms["bjorn.dahl@example.com"]["guest_pin"]);
        }
    }
}
