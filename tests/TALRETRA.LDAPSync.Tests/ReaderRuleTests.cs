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
            StandIns.SetSetting("CSVSource", StandIns.WriteCsv("d@example.com,Dave"));

            var user = Assert.Single(await LDAPClient.GetCSVUsers());

            Assert.Equal("example.com", user.MailSuffix);
            Assert.Matches("^[0-9]{4}$", user.VmrHostPin);
            Assert.Matches("^[0-9]{4}$", user.VmrGuestPin);
        }
    }
}
