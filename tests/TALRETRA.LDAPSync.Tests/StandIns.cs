using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALRETRA.LDAPSync.Tests
{
    /// <summary>
    /// Starts the stand-ins once (the Anywhere API at the address and with the user that
    /// App.config names, and slapd), and edits the program's settings file as an administrator
    /// would.
    /// </summary>
    public static class StandIns
    {
        // The program reads its settings from BaseDirectory + "TALRETRA.LDAPSync.exe.config".
        // Mono gives xunit's test domain a BaseDirectory without the trailing '/', so the
        // settings beside the tests are copied to where the program then looks.
        private static readonly string settingsFile = AppDomain.CurrentDomain.BaseDirectory + "TALRETRA.LDAPSync.exe.config";

        static StandIns()
        {
            string copied = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TALRETRA.LDAPSync.exe.config");
            if (copied != settingsFile)
                File.Copy(copied, settingsFile, true);
        }

        // The Anywhere API stand-in runs in a process of its own, as the README starts it.
        private static readonly Lazy<bool> anywhereApi = new Lazy<bool>(() =>
        {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnywhereApiStub.exe");
            var process = Process.Start("mono", "\"" + stub + "\" " + AnywhereClient.BaseURL + "/ " + ConfigurationManager.AppSettings["AAUser"] + " anywhere-secret");
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                if (!process.HasExited)
                    process.Kill();
            };
            for (int i = 0; i < 50 && AnywhereClient.GetToken().Result.access_token == null; i++)
                Thread.Sleep(200);
            return true;
        });

        private static readonly Lazy<bool> directory = new Lazy<bool>(() =>
        {
            if (RunSlapdScript("start") != 0)
                throw new InvalidOperationException("stubs/ldap/slapd.sh start failed");
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => RunSlapdScript("stop");
            return true;
        });

        public static void StartAnywhereApi()
        {
            _ = anywhereApi.Value;
        }

        /// <summary>Starts slapd with the stand-in directory's data, as the README does.</summary>
        public static void StartDirectory()
        {
            _ = directory.Value;
        }

        private static int RunSlapdScript(string command)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldap", "slapd.sh");
            using (var process = Process.Start("bash", "\"" + script + "\" " + command))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static void SetSetting(string key, string value)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = settingsFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save();
        }

        public static string WriteCsv(params string[] rows)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "Mail,GivenName,Sn,DisplayName,Mobile,IpPhone,TelephoneNumber,VmrHostPin,VmrGuestPin" }.Concat(rows));
            return path;
        }

        /// <summary>The rooms as the API lists them, with every field it holds.</summary>
        public static Dictionary<string, JObject> Rooms()
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AnywhereClient.GetToken().Result.access_token);
                string json = client.GetStringAsync(AnywhereClient.BaseURL + "/api/client/v1/conference").Result;
                return JArray.Parse(json).Cast<JObject>().ToDictionary(r => (string)r["name"]);
            }
        }

        /// <summary>Waits up to 30 seconds for the room names to be exactly these.</summary>
        public static Dictionary<string, JObject> WaitForRooms(params string[] names)
        {
            var rooms = Rooms();
            for (int i = 0; i < 60 && !rooms.Keys.OrderBy(n => n).SequenceEqual(names.OrderBy(n => n)); i++)
            {
                Thread.Sleep(500);
                rooms = Rooms();
            }
            Assert.Equal(names.OrderBy(n => n), rooms.Keys.OrderBy(n => n));
            return rooms;
        }
    }
}
