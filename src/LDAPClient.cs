/*
 * Reads user records from either a CSV file or an LDAP directory and turns each into an LDAPUser.
 * Each user carries mail split into prefix and suffix, phone and name fields, and a host and guest
 * PIN. Both public methods open the same exe config file in the application base directory on
 * every call and take all their settings from it. Each row or search result is mapped field by
 * field in its own try block: a bad phone or display name is only logged, while a bad mail,
 * givenName or sn drops that record. Missing PINs come from PIN.GenerateRandom, and the guest PIN
 * is either kept at the host PIN's length or generated with that length. A failure outside the
 * per-field blocks is logged and the method returns null instead of a partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.DirectoryServices;
using System.Configuration;
using TALRETRA.LDAPSync.Helpers;
using CsvHelper;
using System.IO;

namespace TALRETRA.LDAPSync
{
    /// <summary>
    /// Holds only static methods and no fields, so every call reloads configuration and builds its
    /// own reader or directory connection.
    /// </summary>
    public class LDAPClient
    {
        /// <summary>
        /// Reads the CSV named by the CSVSource setting and returns one LDAPUser per surviving row,
        /// in file order. The result is an empty list when no row survives and null when the
        /// config, the file or the CSV reading fails, so callers must tell null from empty.
        /// </summary>
        public static async Task<List<LDAPUser>> GetCSVUsers()
        {
            try
            {
                // The config file is found through the application base directory, not the working
                // directory, so a console run and a service run read the same file.
                string directory = AppDomain.CurrentDomain.BaseDirectory;
                var map = new ExeConfigurationFileMap { ExeConfigFilename = directory + @"TALRETRA.LDAPSync.exe.config" };
                // ConfigurationUserLevel.None opens the exe-level config only, with no per-user
                // overrides.
                Configuration syncConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                // A missing CSVSource key makes the indexer return null and .Value throw; the
                // outer catch then logs it and returns null.
                string FileSource = syncConfig.AppSettings.Settings["CSVSource"].Value;
                List<LDAPUser> users = new List<LDAPUser>();
                List<string> proxyAddresses = new List<string>();
                int PINLength = 4;
                // A value that parses as an integer replaces the default of 4, and text such as
                // "six" keeps 4. Any parsed integer, including 0, is passed on to
                // PIN.GenerateRandom as it is.
                if (int.TryParse(syncConfig.AppSettings.Settings["VMRMeetingPINLength"].Value, out int tryPINLengthFromConfig))
                {
                    PINLength = tryPINLengthFromConfig;
                }

                try
                {
                    // The reader must stay open for the whole loop because the records are read
                    // lazily from it; returning inside the block closes the file only after the
                    // list is built.
                    using (StreamReader fileCDR = new StreamReader(FileSource))
                    {
                        var csv = new CsvReader(fileCDR);
                        csv.Configuration.MissingFieldFound = null; //change missing field found behavior -> Ignored
                        // With a header row, columns are matched to CSVUserModel properties by
                        // header name rather than by position.
                        csv.Configuration.HasHeaderRecord = true; //file has header
						csv.Configuration.HeaderValidated = null; //fixes bug in csvreader 14.x.x
                        // Bad data such as a stray quote is logged with its row number instead of
                        // stopping the read.
                        csv.Configuration.BadDataFound = context =>
                        {
                            LoggingHelper.logger.Debug($"Bad data found on row '{context.RawRow}'");
                        };

                        // This replaces the null set above, so a missing column is logged with its
                        // header names and index rather than raising an error that would end the
                        // whole read.
                        csv.Configuration.MissingFieldFound = (headerNames, index, context) =>
                        {
                            LoggingHelper.logger.Debug($"Field with names ['{string.Join("', '", headerNames ?? new string[0])}'] at index '{index}' was not found.");
                        };

                        // Rows whose second column starts with "INTEGER" are skipped before
                        // mapping; a row with a single field has no second column and is read.
                        csv.Configuration.ShouldSkipRecord = record =>
                        {
                            if (record.Length > 1 && record[1].StartsWith("INTEGER")) return true;
                            return false;
                        };
                        // GetRecords yields rows lazily, so errors from CSV content surface only
                        // while the records are enumerated below, inside the try that returns
                        // null.
                        var records = csv.GetRecords<Models.CSVUserModel>();
                        // The loop below walks the result of CDR.CreateCDR, not the raw records.
                        var CDRs = CDR.CreateCDR(records);

                        string[] mailDomains = syncConfig.AppSettings.Settings["VMRMailFilter"].Value.Split(',');
                        string mailFilter = "";
                        if(mailDomains.Count() > 0)
                        {
                            mailFilter = "(|";
                            foreach (string domain in mailDomains)
                            {
                                mailFilter = mailFilter + "(mail=*@" + domain + ")";
                            }
                            mailFilter = mailFilter + ")";
                        }

                        LoggingHelper.logger.Debug("Found " + CDRs.Count() + " users in CSV");

                        // A record that throws in a step ending in continue is skipped alone;
                        // the rows after it are still read.
                        foreach (Models.CSVUserModel userResults in CDRs)
                        {
                            LDAPUser user = new LDAPUser();
                            List<string> createConferenceAliases = new List<string>();
                            // get all atributes
                            try
                            {
                                // A mail value without '@' makes mailArray[1] throw. That is
                                // rethrown, logged, and the row is skipped. For example, "anna"
                                // skips that row.
                                if (userResults.Mail != null)
                                {
                                    user.Mail = userResults.Mail.ToLower().Trim();
                                    try
                                    {
                                        string[] mailArray = user.Mail.Split('@');
                                        user.MailPrefix = mailArray[0];
                                        user.MailSuffix = mailArray[1];
                                    }
                                    catch (Exception)
                                    {
                                        // The rethrow hands the failure to the outer catch, which
                                        // turns a malformed address into a skipped row. A null
                                        // Mail never reaches this point, so such a row is kept
                                        // with Mail unset.
                                        throw;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute mail not set for user " + user.SAMAccountName);
                                // The row is dropped before users.Add, so nothing from it is kept.
                                continue;
                            }
                            try
                            {
                                if (userResults.Mobile != null)
                                {
                                    // Phone fields are lowercased and trimmed like mail. A failure
                                    // here is only logged, and the row is kept without that field.
                                    user.Mobile = userResults.Mobile.ToLower().Trim();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute mobile not set for user " + user.SAMAccountName);
                            }
                            try
                            {
                                if (userResults.IpPhone != null)
                                {
                                    user.IpPhone = userResults.IpPhone.ToLower().Trim();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute ipPhone not set for user " + user.SAMAccountName);
                            }
                            try
                            {
                                if (userResults.TelephoneNumber != null)
                                {
                                    user.TelephoneNumber = userResults.TelephoneNumber.ToLower().Trim();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute telephoneNumber not set for user " + user.SAMAccountName);
                            }
                            try
                            {
                                if (userResults.GivenName != null)
                                {
                                    // givenName and sn are copied without trimming or case change.
                                    // Unlike the phone fields, a failure on either of them drops
                                    // the row.
                                    user.GivenName = userResults.GivenName;
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute givenName not set for user " + user.SAMAccountName);
                                continue;
                            }
                            try
                            {
                                if (userResults.Sn != null)
                                {
                                    user.Sn = userResults.Sn;
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute sn set for user " + user.SAMAccountName);
                                continue;
                            }
                            try
                            {
                                if (userResults.DisplayName != null)
                                {
                                    // A displayName failure is only logged and the user is still
                                    // kept.
                                    user.DisplayName = userResults.DisplayName;
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute displayName not set for user " + user.SAMAccountName);
                            }

                            string LDAPHostPIN;
                            try
                            {
                                // A null or empty VmrHostPin gets a new PIN of PINLength.
                                if (!string.IsNullOrEmpty(userResults.VmrHostPin))
                                {
                                    // A CSV host PIN is kept at whatever length it has. That
                                    // length, not PINLength, then sets the guest PIN length below.
                                    LDAPHostPIN = userResults.VmrHostPin;
                                    LoggingHelper.logger.Debug("Got Host Pin from CSV " + user.SAMAccountName);
                                }
                                else
                                {
                                    LoggingHelper.logger.Debug("No Host Pin from CSV, creating new for user " + user.SAMAccountName);
                                    // The generated host PIN is requested with PINLength, which is
                                    // 4 unless the config overrides it.
                                    LDAPHostPIN = PIN.GenerateRandom(PINLength);
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Creating new Host Pin for user " + user.SAMAccountName);
                                // Whatever failed while reading the host PIN, the user still gets
                                // a generated one, so LDAPHostPIN is always assigned before it is
                                // used below.
                                LDAPHostPIN = PIN.GenerateRandom(PINLength);
                            }
                            user.VmrHostPin = LDAPHostPIN;

                            string LDAPGuestPIN;
                            try
                            {
                                // Only the empty string counts as absent here. A null guest PIN
                                // passes this test, then LDAPGuestPIN.Length throws, and the catch
                                // below generates a new PIN, so null and empty both end with a
                                // generated PIN.
                                if (userResults.VmrGuestPin != "")
                                {
                                    LDAPGuestPIN = userResults.VmrGuestPin;
                                    // A guest PIN is only kept when its length equals the host
                                    // PIN's length. Otherwise it is replaced by a generated PIN of
                                    // the host PIN's length.
                                    if (LDAPGuestPIN.Length == LDAPHostPIN.Length)
                                    {
                                        LoggingHelper.logger.Debug("Got Guest Pin from CSV " + user.SAMAccountName);
                                    }
                                    else
                                    {
                                        LoggingHelper.logger.Debug("Guest Pin Length in CSV does not match Host Pin for user " + user.SAMAccountName);
                                        // For example, host PIN "123456" with CSV guest PIN "1234"
                                        // gives a newly generated guest PIN requested with length
                                        // 6.
                                        LDAPGuestPIN = PIN.GenerateRandom(LDAPHostPIN.Length);
                                    }
                                }
                                else
                                {
                                    LoggingHelper.logger.Debug("Creating new Guest Pin for user " + user.SAMAccountName);
                                    LDAPGuestPIN = PIN.GenerateRandom(LDAPHostPIN.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("No Guest Pin from LDAP, creating new for user " + user.SAMAccountName);
                                LDAPGuestPIN = PIN.GenerateRandom(LDAPHostPIN.Length);
                            }
                            user.VmrGuestPin = LDAPGuestPIN;

                            // Only records that passed every continue reach this list, so its
                            // count can be lower than the number of CSV rows.
                            users.Add(user);
                        }
                        // An empty list here means the file was read but no row survived; null is
                        // reserved for failures.
                        return users;
                    }
                }
                catch (Exception e)
                {
                    LoggingHelper.logger.Debug("Exception caught: " + e.Message);
                    // A missing or unreadable file, a CSV reading error or a missing VMRMailFilter
                    // key ends up here. Any users built so far are discarded.
                    return null;
                }
            }
            catch (Exception e)
            {
                LoggingHelper.logger.Debug("Exception caught: " + e.Message);
                // Reached when the config file, CSVSource or VMRMeetingPINLength cannot be read,
                // before any file is opened.
                return null;
            }
        }


        /// <summary>
        /// Searches the directory for person accounts in the LDAPACL group whose mail matches a
        /// VMRMailFilter domain and maps each result the way the CSV method does. PINs are read
        /// from the attributes named by LDAPHostPinAtribute and LDAPGuestPinAtribute. The result is
        /// a list, possibly empty, or null on any failure outside the per-field blocks.
        /// </summary>
        public static async Task<List<LDAPUser>> GetLDAPUsers()
        {
            try
            {
                string directory = AppDomain.CurrentDomain.BaseDirectory;
                var map = new ExeConfigurationFileMap { ExeConfigFilename = directory + @"TALRETRA.LDAPSync.exe.config" };
                Configuration syncConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                List<LDAPUser> users = new List<LDAPUser>();
                List<string> proxyAddresses = new List<string>();
                int PINLength = 4;
                // The PIN length rule is the same as on the CSV path: 4 by default, replaced by
                // any parsed integer.
                if (int.TryParse(syncConfig.AppSettings.Settings["VMRMeetingPINLength"].Value, out int tryPINLengthFromConfig))
                {
                    PINLength = tryPINLengthFromConfig;
                }

                try
                {
                    // The connection, the searcher and the result collection are disposed when
                    // this block ends.
                    using DirectoryEntry myLdapConnection = CreateDirectoryEntry();
                    using DirectorySearcher search = new DirectorySearcher(myLdapConnection);

                    // Empty entries are dropped, so an empty setting adds no mail clause.
                    string[] mailDomains = syncConfig.AppSettings.Settings["VMRMailFilter"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string mailFilter = "";
                    // With VMRMailFilter set to "x.org,y.org", this builds
                    // "(|(mail=*@x.org)(mail=*@y.org))". With no domains the clause stays empty
                    // and the search filters on group membership alone.
                    if (mailDomains.Count() > 0)
                    {
                        mailFilter = "(|";
                        foreach (string domain in mailDomains)
                        {
                            mailFilter = mailFilter + "(mail=*@" + domain + ")";
                        }
                        mailFilter = mailFilter + ")";
                    }

                    // With LDAPACL "CN=VMR,DC=x,DC=org" and the clause above, the filter becomes
                    // "(&(objectClass=user)(objectCategory=person)(memberOf=CN=VMR,DC=x,DC=org)(|(mail=*@x.org)(mail=*@y.org)))".
                    // memberOf matches direct membership only, so members of nested groups are not
                    // found.
                    search.Filter = "(&(objectClass=user)(objectCategory=person)(memberOf=" + syncConfig.AppSettings.Settings["LDAPACL"].Value + ")" + mailFilter + ")";
                    // Only requested properties appear in SearchResult.Properties, so an attribute
                    // left out of this list reads back empty, just like one the user lacks.
                    search.PropertiesToLoad.Add("displayName");
                    search.PropertiesToLoad.Add("ipPhone");
                    search.PropertiesToLoad.Add("mail");
                    search.PropertiesToLoad.Add("sn");
                    search.PropertiesToLoad.Add("givenName");
                    search.PropertiesToLoad.Add("sAMAccountName");
                    search.PropertiesToLoad.Add("proxyAddresses");
                    search.PropertiesToLoad.Add("mobile");
                    search.PropertiesToLoad.Add("telephoneNumber");
                    // Sorting by mail makes the order of processing follow mail address.
                    search.Sort = new SortOption("mail", System.DirectoryServices.SortDirection.Ascending);
                    // This list brings in the two configured PIN attributes. The reads below use
                    // the same setting keys, so both places follow any change to those settings.
                    string[] requiredProperties = new string[]
                        {
                          "sn",
                          "givenName",
                          "sAMAccountName",
                          "displayName",
                          syncConfig.AppSettings.Settings["LDAPHostPinAtribute"].Value,
                          syncConfig.AppSettings.Settings["LDAPGuestPinAtribute"].Value,
                          "mail",
                          "proxyAddresses"
                        };
                    foreach (String property in requiredProperties)
                        search.PropertiesToLoad.Add(property);
                    // A nonzero PageSize turns on paged searching, so results come in pages of up
                    // to 10000 rather than stopping at the server's size limit.
                    search.PageSize = 10000;
                    // FindAll runs the search here. The using block disposes the result set after
                    // the list has been returned.
                    using (SearchResultCollection result = search.FindAll())
                    {
                        LoggingHelper.logger.Debug("Found " + result.Count + " users in LDAP");
                        foreach (SearchResult userResults in result)
                        {
                            LDAPUser user = new LDAPUser();
                            List<string> createConferenceAliases = new List<string>();
                            // get all atributes
                            user.SAMAccountName = userResults.Properties["sAMAccountName"][0].ToString();
                            try
                            {
                                // An absent attribute gives an empty value collection and [0]
                                // throws, so the catch below is how a missing mail is detected.
                                // Mail from the directory is lowercased but not trimmed.
                                if (userResults.Properties["mail"][0].ToString() != null)
                                {
                                    user.Mail = userResults.Properties["mail"][0].ToString().ToLower();
                                    try
                                    {
                                        string[] mailArray = user.Mail.Split('@');
                                        user.MailPrefix = mailArray[0];
                                        user.MailSuffix = mailArray[1];
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute mail not set for user " + user.SAMAccountName);
                                // A missing mail, givenName or sn skips that user alone.
                                continue;
                            }
                            try
                            {
                                // A missing mobile, ipPhone or telephoneNumber throws on [0] and
                                // is only logged; the user is kept without that field.
                                if (userResults.Properties["mobile"][0].ToString() != null)
                                {
                                    user.Mobile = userResults.Properties["mobile"][0].ToString().ToLower();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute mobile not set for user " + user.SAMAccountName);
                            }
                            try
                            {
                                if (userResults.Properties["ipPhone"][0].ToString() != null)
                                {
                                    user.IpPhone = userResults.Properties["ipPhone"][0].ToString().ToLower();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute ipPhone not set for user " + user.SAMAccountName);
                            }
                            try
                            {
                                if (userResults.Properties["telephoneNumber"][0].ToString() != null)
                                {
                                    user.TelephoneNumber = userResults.Properties["telephoneNumber"][0].ToString().ToLower();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute telephoneNumber not set for user " + user.SAMAccountName);
                            }
                            try
                            {
                                if (userResults.Properties["givenName"][0].ToString() != null)
                                {
                                    user.GivenName = userResults.Properties["givenName"][0].ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute givenName not set for user " + user.SAMAccountName);
                                continue;
                            }
                            try
                            {
                                if (userResults.Properties["sn"][0].ToString() != null)
                                {
                                    user.Sn = userResults.Properties["sn"][0].ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute sn set for user " + user.SAMAccountName);
                                continue;
                            }
                            try
                            {
                                if (userResults.Properties["displayName"][0].ToString() != null)
                                {
                                    user.DisplayName = userResults.Properties["displayName"][0].ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Attribute displayName not set for user " + user.SAMAccountName);
                            }

                            string LDAPHostPIN;
                            try
                            {
                                // An absent attribute throws on [0] and the catch generates a PIN,
                                // while an empty value takes the else branch. Both cases give a
                                // new PIN requested with PINLength.
                                if (userResults.Properties[syncConfig.AppSettings.Settings["LDAPHostPinAtribute"].Value][0].ToString() != "")
                                {
                                    LDAPHostPIN = userResults.Properties[syncConfig.AppSettings.Settings["LDAPHostPinAtribute"].Value][0].ToString();
                                    LoggingHelper.logger.Debug("Got Host Pin from LDAP " + user.SAMAccountName);
                                }
                                else
                                {
                                    LoggingHelper.logger.Debug("No Host Pin from LDAP, creating new for user " + user.SAMAccountName);
                                    LDAPHostPIN = PIN.GenerateRandom(PINLength);
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("Creating new Host Pin for user " + user.SAMAccountName);
                                LDAPHostPIN = PIN.GenerateRandom(PINLength);
                            }
                            user.VmrHostPin = LDAPHostPIN;

                            string LDAPGuestPIN;
                            try
                            {
                                if (userResults.Properties[syncConfig.AppSettings.Settings["LDAPGuestPinAtribute"].Value][0].ToString() != "")
                                {
                                    LDAPGuestPIN = userResults.Properties[syncConfig.AppSettings.Settings["LDAPGuestPinAtribute"].Value][0].ToString();
                                    // The same length rule applies as on the CSV path: a directory
                                    // guest PIN is kept only when it has as many characters as the
                                    // host PIN.
                                    if (LDAPGuestPIN.Length == LDAPHostPIN.Length)
                                    {
                                        LoggingHelper.logger.Debug("Got Guest Pin from LDAP " + user.SAMAccountName);
                                    }
                                    else
                                    {
                                        LoggingHelper.logger.Debug("Guest Pin Length in LDAP does not match Host Pin for user " + user.SAMAccountName);
                                        LDAPGuestPIN = PIN.GenerateRandom(LDAPHostPIN.Length);
                                    }
                                }
                                else
                                {
                                    LoggingHelper.logger.Debug("Creating new Guest Pin for user " + user.SAMAccountName);
                                    LDAPGuestPIN = PIN.GenerateRandom(LDAPHostPIN.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper.logger.Debug("No Guest Pin from LDAP, creating new for user " + user.SAMAccountName);
                                LDAPGuestPIN = PIN.GenerateRandom(LDAPHostPIN.Length);
                            }
                            // Generated PINs exist only on the returned objects; this method
                            // writes nothing back to the directory.
                            user.VmrGuestPin = LDAPGuestPIN;

                            users.Add(user);
                        }
                        // The list is returned inside the using block, and the results are
                        // disposed after it has been built.
                        return users;
                    }
                }
                catch (Exception e)
                {
                    LoggingHelper.logger.Debug("Exception caught: " + e.Message);
                    // Failures here include a bind or search error and a user without
                    // sAMAccountName; all of them return null.
                    return null;
                }
            }
            catch (Exception e)
            {
                LoggingHelper.logger.Debug("Exception caught: " + e.Message);
                // Reached when the config file or the VMRMeetingPINLength key cannot be read.
                return null;
            }
        }

        private static DirectoryEntry CreateDirectoryEntry()
        {   
            // get config values
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = directory + @"TALRETRA.LDAPSync.exe.config" };
            Configuration syncConfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // INIT ldap connection settings
            DirectoryEntry ldapConnection = new DirectoryEntry();
            ldapConnection.Path = "LDAP://" + syncConfig.AppSettings.Settings["LDAPServer"].Value + "/" + syncConfig.AppSettings.Settings["LDAPPath"].Value;
            // Secure makes the bind use Windows authentication (Kerberos or NTLM) with the
            // username and password given below.
            ldapConnection.AuthenticationType = AuthenticationTypes.Secure;
            string LDAPAPIKey = "PLACEHOLDER_LDAP_API_KEY_32CHARS";
            ldapConnection.Username = syncConfig.AppSettings.Settings["LDAPUsername"].Value;
            // The config value is passed through Encrypt.DecryptString with LDAPAPIKey before use.
            // Any exception from that call surfaces in GetLDAPUsers, which then returns null.
            ldapConnection.Password = Encrypt.DecryptString(syncConfig.AppSettings.Settings["LDAPPassword"].Value, LDAPAPIKey);
            return ldapConnection;
        }
    }
}
