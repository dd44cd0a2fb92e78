using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share cdrtool's static fields and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cdrtool.Tests
{
    /// <summary>
    /// Writes the account and its calls, starts the portal stand-in on PortalUrl's port with them,
    /// logs in once and reads the report ids, as cdrtool.Main2 does.
    /// </summary>
    public class PortalFixture
    {
        public const string User = "tester";
        public const string Password = "pa&ss=1";
        public const string Company = "Test Carrier Clients Ltd";
        public static readonly string[] Ids = { "wfr-1", "ch-2", "act-3", "co-4", "did-5" };

        // Each call's "to" names the month it falls in; "future" is later than now.
        public static readonly DateTime ThisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        static readonly object[][] Calls =
        {
            new object[] { ThisMonth.AddMonths(-13), "old" },
            new object[] { DateTime.Now.AddHours(1), "future" },
            new object[] { DateTime.Now.AddSeconds(-1), "this-2" },
            new object[] { ThisMonth, "this-1" },
            new object[] { ThisMonth.AddSeconds(-1), "last-2" },
            new object[] { ThisMonth.AddMonths(-1), "last-1" },
            new object[] { ThisMonth.AddMonths(-12).AddDays(2), "year-1" },
        };

        public bool LoggedIn;
        public string Token = "";
        public string LoginCompany;
        public CookieContainer Jar = new CookieContainer();
        public bool GotGUIDs;
        public string Wfr = "", Ch = "", Act = "", Co = "", Did = "", Year = "", Mtd = "";

        public PortalFixture()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            JObject account = new JObject
            {
                ["username"] = User,
                ["password"] = Password,
                ["company"] = Company,
                ["calls"] = new JArray(Calls.Select(c => new JObject { ["start"] = (DateTime)c[0], ["from"] = "4165550100", ["to"] = (string)c[1], ["seconds"] = 60 })),
            };
            string[] names = { "wfr_guid", "ch_guid", "act_guid", "co_guid", "did_guid" };
            for (int i = 0; i < names.Length; i++) account[names[i]] = Ids[i];
            File.WriteAllText("portal-test-data.json", account.ToString());
            global::Portal.Portal.Start(new Uri(WebRoutines.portalUrl).Port, "portal-test-data.json");

            LoggedIn = WebRoutines.Login(User, Password, ref Token, ref Jar, null);
            LoginCompany = cdrtool.company;
            GotGUIDs = WebRoutines.GetGUIDs(Token, ref Wfr, ref Ch, ref Act, ref Co, ref Did, ref Year, ref Mtd, ref Jar, null);
        }

        /// <summary>The "to" column of a saved CSV, below its header line.</summary>
        public static string[] CallsIn(string file)
        {
            return File.ReadAllLines(file).Skip(1).Select(line => line.Split(',')[2]).ToArray();
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture>
    {
    }
}
