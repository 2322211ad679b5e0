/*
 * Tests what LDAPClient's CSV and LDAP readers return. Each test first rewrites the settings file
 * through StandIns, so the reader sees a fresh CSVSource or VMRMailFilter. The CSV tests write a
 * temp file whose header fixes the column order: Mail, GivenName, Sn, DisplayName, Mobile,
 * IpPhone, TelephoneNumber, VmrHostPin, VmrGuestPin. The LDAP test needs slapd, which is started
 * from the ldap folder beside the tests.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TALRETRA.LDAPSync.Tests
{
    /// <summary>
    /// The rules of the user readers that the sync rests on.
    /// </summary>
    public class ReaderRuleTests
    {
        [Fact]
        public async Task CsvPinsAreKeptOrGenerated()
        {
            // Three cases: both PINs are given and kept; neither is given, so both become four
            // random digits; a six-digit host PIN comes with a two-digit guest PIN, so the guest
            // PIN is regenerated at the host PIN's length.
            StandIns.SetSetting("CSVSource", StandIns.WriteCsv(
                "a@example.com,A,A,A,,,,2468,1357",
                "b@example.com,B,B,B,,,,,",
                "c@example.com,C,C,C,,,,123456,12"));

            var users = await LDAPClient.GetCSVUsers();

            Assert.Equal(new[] { "2468", "1357" }, new[] { users[0].VmrHostPin, users[0].VmrGuestPin });
            Assert.Matches("^[0-9]{4}$", users[1].VmrHostPin);
            Assert.Matches("^[0-9]{4}$", users[1].VmrGuestPin);
            Assert.Equal("123456", users[2].VmrHostPin);
            Assert.Matches("^[0-9]{6}$", users[2].VmrGuestPin);
        }

        [Fact]
        public async Task CsvRowWithMissingFieldsGetsGeneratedPins()
        {
            // The row has only two of nine columns, so every later field is missing. The mail
            // suffix still comes from the text after @.
            StandIns.SetSetting("CSVSource", StandIns.WriteCsv("d@example.com,Dave"));

            var user = Assert.Single(await LDAPClient.GetCSVUsers());

            Assert.Equal("example.com", user.MailSuffix);
            Assert.Matches("^[0-9]{4}$", user.VmrHostPin);
            Assert.Matches("^[0-9]{4}$", user.VmrGuestPin);
        }

        [Fact]
        public async Task CsvRowWithBadMailIsSkippedAlone()
        {
            // nomail has no @, and only that row is dropped; the rows before and after it are
            // still read, in order.
            StandIns.SetSetting("CSVSource", StandIns.WriteCsv(
                "a@example.com,A,A,A,,,,,",
                "nomail,B,B,B,,,,,",
                "c@example.com,C,C,C,,,,,"));

            var users = await LDAPClient.GetCSVUsers();

            Assert.Equal(new[] { "a@example.com", "c@example.com" }, users.Select(u => u.Mail));
        }

        [Fact]
        public async Task CsvHostPinLeavesLaterGeneratedPinsAtTheSetLength()
        {
            // A six-digit PIN in one row must not change the four-digit length generated for the
            // next row.
            StandIns.SetSetting("CSVSource", StandIns.WriteCsv(
                "a@example.com,A,A,A,,,,123456,654321",
                "b@example.com,B,B,B,,,,,"));

            var users = await LDAPClient.GetCSVUsers();

            Assert.Equal("123456", users[0].VmrHostPin);
            Assert.Matches("^[0-9]{4}$", users[1].VmrHostPin);
            Assert.Matches("^[0-9]{4}$", users[1].VmrGuestPin);
        }

        [Fact]
        public async Task LdapEmptyMailFilterReadsTheGroupsMembersOfEveryDomain()
        {
            StandIns.StartDirectory();
            StandIns.SetSetting("VMRMailFilter", "");

            var users = await LDAPClient.GetLDAPUsers();

            Assert.Equal(new[] { "anna.berg@example.com", "bjorn.dahl@example.com", "dina.foss@example.org" }, users.Select(u => u.Mail));
        }
    }
}
