using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace cdrtool.Tests
{
    /// <summary>
    /// WebRoutines against the portal stand-in, called as cdrtool.Main2 calls them after the
    /// licence check.
    /// </summary>
    [Collection("portal")]
    public class WebRoutinesTests
    {
        readonly PortalFixture portal;

        public WebRoutinesTests(PortalFixture portal)
        {
            this.portal = portal;
        }

        [Fact]
        public void LoginFindsTheMailedCodeAndAWrongPasswordFails()
        {
            Assert.True(portal.LoggedIn);
            Assert.NotEqual("", portal.Token);
            Assert.Equal(PortalFixture.Company, portal.LoginCompany);

            string token = "";
            CookieContainer jar = new CookieContainer();
            Assert.False(WebRoutines.Login(PortalFixture.User, "wrong", ref token, ref jar, null));
            Assert.Equal("", token);
        }

        [Fact]
        public void GetGUIDsReturnsTheSevenValues()
        {
            Assert.True(portal.GotGUIDs);
            Assert.Equal(PortalFixture.Ids, new[] { portal.Wfr, portal.Ch, portal.Act, portal.Co, portal.Did });
            Assert.Equal(DateTime.Now.Year.ToString(), portal.Year);
            Assert.Equal(DateTime.Now.Month.ToString(), portal.Mtd);
        }

        [Fact]
        public void GetMTDFileSavesThisMonthsCallsUpToNow()
        {
            string dir = PortalFixture.NewFolder();
            Assert.True(WebRoutines.GetMTDFile(dir, "CURRENT.csv", portal.Token, ref portal.Act, ref portal.Co, ref portal.Did, ref portal.Year, ref portal.Mtd, ref portal.Jar, null));
            Assert.Equal(new[] { "this-1", "this-2" }, PortalFixture.CallsIn(dir + "CURRENT.csv"));
        }

        [Fact]
        public void GetCDRHistoryFileSavesTheMonthOffsetBackUnderThePortalsName()
        {
            string dir = PortalFixture.NewFolder();
            Assert.True(WebRoutines.GetCDRHistoryFile(dir, "", 1, portal.Token, ref portal.Act, ref portal.Co, ref portal.Did, ref portal.Year, ref portal.Mtd, ref portal.Jar, null));
            Assert.Equal(new[] { "last-1", "last-2" }, PortalFixture.CallsIn(dir + PortalFixture.ThisMonth.AddMonths(-1).ToString("'CDR_'yyyy-MM'.csv'")));

            Assert.True(WebRoutines.GetCDRHistoryFile(dir, "", 12, portal.Token, ref portal.Act, ref portal.Co, ref portal.Did, ref portal.Year, ref portal.Mtd, ref portal.Jar, null));
            Assert.Equal(new[] { "year-1" }, PortalFixture.CallsIn(dir + PortalFixture.ThisMonth.AddMonths(-12).ToString("'CDR_'yyyy-MM'.csv'")));
        }

        [Fact]
        public void AfterLogoutTheTokenIsRefused()
        {
            string token = "", wfr = "", ch = "", act = "", co = "", did = "", year = "", mtd = "";
            CookieContainer jar = new CookieContainer();
            WebProxy proxy = null;
            Assert.True(WebRoutines.Login(PortalFixture.User, PortalFixture.Password, ref token, ref jar, null));
            Assert.True(WebRoutines.Logout(token, ref jar, ref proxy));
            Assert.False(WebRoutines.GetGUIDs(token, ref wfr, ref ch, ref act, ref co, ref did, ref year, ref mtd, ref jar, null));
        }

        [Fact]
        public void DownloadsReachTheSftpServer()
        {
            // stubs/sshd.sh's defaults and host key; the server runs on this machine, so its folder
            // and key are read here.
            string remote = "/home/cdrsftp/upload/";
            string history = PortalFixture.ThisMonth.AddMonths(-1).ToString("'CDR_'yyyy-MM'.csv'");
            File.Delete(remote + "CURRENT.csv");
            File.Delete(remote + history);
            byte[] key = Convert.FromBase64String(File.ReadAllText("/etc/ssh/ssh_host_ed25519_key.pub").Split(' ')[1]);
            string fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.Create().ComputeHash(key)).TrimEnd('=');
            ProgramTests.Run("-sh", "127.0.0.1", "-sport", "2222", "-su", "cdrsftp", "-sp", "cdrsftp", "-spath", "upload", "-skey", fingerprint);
            string dir = PortalFixture.NewFolder();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Assert.True(cdrtool.sftp);
                Assert.True(WebRoutines.GetMTDFile(dir, "CURRENT.csv", portal.Token, ref portal.Act, ref portal.Co, ref portal.Did, ref portal.Year, ref portal.Mtd, ref portal.Jar, null));
                Assert.True(WebRoutines.GetCDRHistoryFile(dir, "", 1, portal.Token, ref portal.Act, ref portal.Co, ref portal.Did, ref portal.Year, ref portal.Mtd, ref portal.Jar, null));

                // A folder that the server lacks fails the upload, which is then not logged as done.
                cdrtool.ssh_path = "missing";
                Console.SetOut(output);
                Assert.True(WebRoutines.GetMTDFile(dir, "CURRENT.csv", portal.Token, ref portal.Act, ref portal.Co, ref portal.Did, ref portal.Year, ref portal.Mtd, ref portal.Jar, null));
            }
            finally
            {
                Console.SetOut(console);
                cdrtool.sftp = false;
            }
            Assert.Contains("SSH upload Exception", output.ToString());
            Assert.DoesNotContain("-- uploaded", output.ToString());
            Assert.Equal(File.ReadAllBytes(dir + "CURRENT.csv"), File.ReadAllBytes(remote + "CURRENT.csv"));
            Assert.Equal(File.ReadAllBytes(dir + history), File.ReadAllBytes(remote + history));

            // A server whose key is not the -skey one is refused.
            cdrtool.ssh_hostkey = "SHA256:" + fingerprint.Substring(8);
            Assert.Null(SftpUploader.TrySftpConnectWithHardTimeout(SftpUploader.BuildConnectionInfo("127.0.0.1", 2222, "cdrsftp", "cdrsftp"), 1, 30));
        }
    }
}
