using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace cdrtool.Tests
{
    /// <summary>
    /// cdrtool.Main as a user runs it, and the licence check that stands between the login and
    /// the downloads.
    /// </summary>
    [Collection("portal")]
    public class ProgramTests
    {
        /// <summary>Runs cdrtool.Main in this process and returns what it printed.</summary>
        public static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                cdrtool.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                cdrtool.outfile.Dispose();
                cdrtool.outfile = null;
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("  usage: ", new string[0])]
        [InlineData("  usage: ", new[] { "-h" })]
        [InlineData("Invalid parameter for end hour.", new[] { "-begin", "20", "-end", "8" })]
        [InlineData("Invalid parameter for start hour.", new[] { "-begin", "-1" })]
        [InlineData("Invalid parameter for interval in minutes.", new[] { "-interval", "5" })]
        [InlineData("No valid login credentials found.", new[] { "-path", "." })]
        public void EachCheckStopsWithItsOwnMessage(string message, string[] args)
        {
            string output = Run(args);
            Assert.Contains(message, output);
            Assert.DoesNotContain("Initiating connection...", output);
        }

        [Fact]
        public void LicenceCheckRefusesWithItsMessage()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "bm90IGEgbGljZW5jZSBmaWxlIGF0IGFsbA==");
            cdrtool.company = "Long Enough Company";
            Assert.Equal("License file missing or corrupt.", Assert.Throws<FileNotFoundException>(() => LicenseFile.validate(file + ".absent")).Message);
            Assert.Equal("Unable to decrypt license file, please contact Support.", Assert.Throws<InvalidDataException>(() => LicenseFile.validate(file)).Message);
            cdrtool.company = "Short";
            Assert.Equal("User account missing or corrupt.", Assert.Throws<InvalidDataException>(() => LicenseFile.validate(file)).Message);
        }

        /// <summary>
        /// CDRTool.exe and its .config alone in a folder, beside the sign-in files, load their
        /// libraries from the exe, log in through the mailed code and stop at the licence check.
        /// </summary>
        [Fact]
        public void CopiedAloneItLogsInAndStopsAtTheLicenceCheck()
        {
            string dir = PortalFixture.NewFolder();
            File.Copy("CDRTool.exe", dir + "CDRTool.exe");
            File.Copy("CDRTool.exe.config", dir + "CDRTool.exe.config");
            File.Copy("credentials.json", dir + "credentials.json");
            Directory.CreateDirectory(dir + "token.json");
            foreach (string token in Directory.GetFiles("token.json")) File.Copy(token, dir + token);

            ProcessStartInfo start = new ProcessStartInfo("mono", "CDRTool.exe -u " + PortalFixture.User + " -p " + PortalFixture.Password + " -path .")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process program = Process.Start(start))
            {
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Contains("Emailed MFA Code : ", output);
                Assert.DoesNotContain("Error attempting to login", output);
                Assert.Contains("ERROR: Invalid License File!", output);
            }
            // A name that the exe does not embed is left to the runtime.
            Assert.Null(cdrtool.CurrentDomain_AssemblyResolve(null, new ResolveEventArgs("CDRTool.resources")));
        }
    }
}
