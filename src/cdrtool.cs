/*
 * Runs a command-line tool that logs into the SIP Portal website and downloads a month-to-date CSV
 * and a prior-month history file into a local directory, repeating on a timer inside a daily
 * window of hours. Main attaches a resolver that loads bundled libraries from embedded resources,
 * then calls Main2. Main2 parses options into static fields, then drives WebRoutines through
 * login, the license check, GUID lookup, both downloads and logout. Each step retries a few times,
 * and a final failure ends the whole program. The static token and a cookie container local to
 * Main2 carry the session from call to call.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cdrtool
{
    /// <summary>
    /// Holds every setting as a static field, so option parsing, the license check and the
    /// scheduling loop read and write the same values without passing them around.
    /// </summary>
    class cdrtool
    {
        // Resolve new assemblies as needed on the fly from resources instead of
        // telling the customer to find and download the DLLs and put them in
        // the current directory.  (Also keeps our CDR program in one file).
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The requested name arrives as a full display name with version and key details, so
            // only its simple Name part is matched below.
            AssemblyName an = new AssemblyName(args.Name);

            string res = "other";

            // Each known library maps to a manifest resource name of the form
            // CDRTool.Embedded.<name>.dll, and any other name maps to a resource name outside that
            // scheme.
            if (an.Name == "BouncyCastle.Cryptography") res = "CDRTool.Embedded.BouncyCastle.Cryptography.dll";
            else if (an.Name == "Google.Apis") res = "CDRTool.Embedded.Google.Apis.dll";
            else if (an.Name == "Google.Apis.Auth") res = "CDRTool.Embedded.Google.Apis.Auth.dll";
            else if (an.Name == "Google.Apis.Core") res = "CDRTool.Embedded.Google.Apis.Core.dll";
            else if (an.Name == "Google.Apis.Gmail.v1") res = "CDRTool.Embedded.Google.Apis.Gmail.v1.dll";
            else if (an.Name == "Microsoft.Bcl.AsyncInterfaces") res = "CDRTool.Embedded.Microsoft.Bcl.AsyncInterfaces.dll";
            else if (an.Name == "Microsoft.Extensions.DependencyInjection.Abstractions") res = "CDRTool.Embedded.Microsoft.Extensions.DependencyInjection.Abstractions.dll";
            else if (an.Name == "Microsoft.Extensions.Logging.Abstractions") res = "CDRTool.Embedded.Microsoft.Extensions.Logging.Abstractions.dll";
            else if (an.Name == "Newtonsoft.Json") res = "CDRTool.Embedded.Newtonsoft.Json.dll";
            else if (an.Name == "Renci.SshNet") res = "CDRTool.Embedded.Renci.SshNet.dll";
            else if (an.Name == "System.Buffers") res = "CDRTool.Embedded.System.Buffers.dll";
            else if (an.Name == "System.CodeDom") res = "CDRTool.Embedded.System.CodeDom.dll";
            else if (an.Name == "System.Diagnostics.DiagnosticSource") res = "CDRTool.Embedded.System.Diagnostics.DiagnosticSource.dll";
            else if (an.Name == "System.Formats.Asn1") res = "CDRTool.Embedded.System.Formats.Asn1.dll";
            else if (an.Name == "System.Memory") res = "CDRTool.Embedded.System.Memory.dll";
            else if (an.Name == "System.Numerics.Vectors") res = "CDRTool.Embedded.System.Numerics.Vectors.dll";
            else if (an.Name == "System.Runtime.CompilerServices.Unsafe") res = "CDRTool.Embedded.System.Runtime.CompilerServices.Unsafe.dll";
            else if (an.Name == "System.Threading.Tasks.Extensions") res = "CDRTool.Embedded.System.Threading.Tasks.Extensions.dll";
            else if (an.Name == "System.ValueTuple") res = "CDRTool.Embedded.System.ValueTuple.dll";
            else res = "something_bad";

            // The assembly is built from bytes copied out of the resource, not from a file path,
            // so no DLL needs to sit on disk beside the program.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
            {
                // Another name, such as a satellite resources assembly, is left to the runtime.
                if (stream == null) return null;
                // The stream's Length gives the size of the embedded DLL, so the buffer is sized
                // to hold all of its bytes.
                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                // Returning the loaded assembly to the runtime satisfies the pending load request
                // that raised this event.
                return Assembly.Load(assemblyData);
            }
        }

        public static void Main(string[] args)
        {
            // The resolver is attached before Main2 is first called, because Main2 uses types from
            // embedded libraries such as JObject, and those are resolved only when Main2 is
            // compiled on that first call.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            // Main2 is async void, but its only await is on an already completed task, so its
            // whole body, including every Thread.Sleep, runs on this thread before Main returns.
            Main2(args);
        }

        public static string product = "CDR-Tool";
        public static string version = "1.6.7";
        public static int debug = 1;
        public static int mode = 1;
        public static int major_errs = 0;

        /// <summary>
        /// Bounds the login loop and the other retry loops in Main2; each loop below notes its own
        /// attempt count.
        /// </summary>
        public static int MAX_RETRY = 3;

        /// <summary>
        /// Allowed range, in minutes, for -interval; a value outside 10 to 360 ends the program.
        /// </summary>
        public static int MIN_INT = 10;
        public static int MAX_INT = 360;
        public static int webMaxWait = 20;

        public static bool logappend = true;
        public static string logname = "logfile.txt";
        public static string licfile = "license.txt";
        public static StreamWriter outfile;

        public static string username = "";
        public static string password = "";
        public static string company = "";

        public static bool licensed = false;
        public static string dirpath = "";
        /// <summary>
        /// Filled by WebRoutines.Login through ref and passed to every later web call; it is
        /// cleared before each sleep, and the next pass logs in again.
        /// </summary>
        public static string token = "";


        /// <summary>
        /// Default daily window in hours: a timed pass does its work only while the current hour is
        /// from begin to end inclusive.
        /// </summary>
        public static int begin = 8;
        public static int end = 20;

        /// <summary>
        /// Zero means single-shot mode: one pass, no window check and no repetition.
        /// </summary>
        public static int interval = 0;

        /// <summary>
        /// True when the history file is due on the next pass; it is cleared after a successful
        /// pass and set again whenever the loop sleeps until the next window.
        /// </summary>
        public static bool checkPrevMonth = true;
        /// <summary>
        /// Passed to GetCDRHistoryFile and set by -offset; it is logged with a minus sign.
        /// </summary>
        public static int prevMonOffset = 1;

        public static string mfa = "";
        public static int mfa_delay = 120;
        public static string ssh_user = "";
        public static string ssh_pass = "";
        public static string ssh_host = "";
        /// <summary>
        /// Default remote path, built from the local directory separator.
        /// </summary>
        public static string ssh_path = "." + Path.DirectorySeparatorChar;
        public static int ssh_port = 22;
        public static string ssh_hostkey = "";
        /// <summary>
        /// Becomes true only when -sh, -su and -sp are all given.
        /// </summary>
        public static bool sftp = false;


        public static StringBuilder adminLog = new StringBuilder();
        public static StringBuilder auditLog = new StringBuilder();

        public static int adlvl = 2;

        public static async void Main2(string[] args)
        {
            await Task.CompletedTask;

            // Applies process-wide to later ServicePointManager-based connections and enables TLS
            // 1.0, 1.1 and 1.2 for the portal requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Append mode keeps the lines of earlier runs, and AutoFlush writes each line to disk
            // at once, so the log stays complete even if the process is killed during a long
            // sleep.
            outfile = new StreamWriter(logname, logappend);
            outfile.AutoFlush = true;

            var ban2 = product + " v" + version + " (c) 2022-2026 Zalviza Consulting Inc.";
            ban2 = "\u2551 " + ban2 + " \u2551";
            // The top and bottom borders get ban2.Length - 2 bars plus two corners, so they match
            // the middle line's width; for example, a 40-character middle line gives 38 bars.
            var ban1 = "\u2554";
            for (int i = 2; i < ban2.Length; i++)
            {
                ban1 += "\u2550";
            }
            ban1 += "\u2557";
            var ban3 = "\u255A";
            for (int i = 2; i < ban2.Length; i++)
            {
                ban3 += "\u2550";
            }
            ban3 += "\u255D";

            Logger.Log(ban1);
            Logger.Log(ban2);
            Logger.Log(ban3);

            Arguments myargs = new Arguments(args);

            CookieContainer cookiejar = new CookieContainer();

            // Usage is shown when no options are given, or when -help or -h is present.
            if (!(myargs.Count >= 1 && !myargs.Exists("help")) || myargs.Exists("h"))
            {
                Logger.Log("  usage: " + System.Diagnostics.Process.GetCurrentProcess().ProcessName + " [-options]");
                Logger.Log("  login: -u user -p passwd");
                Logger.Log("  time:  -begin 8 -end 20 -interval 60");
                Logger.Log("  path:  -path " + ((Path.DirectorySeparatorChar.ToString() == "\\") ? "C:" : "") + "/directory/subdir");
                Logger.Log("  sftp:  -sh sftp.server -su user -sp passwd -sport 22 -spath CustomPath -skey SHA256:fingerprint");
                return;
            }

            WebProxy proxyObject = null;

            if (myargs.Exists("debug"))
            {
                debug = int.Parse(myargs.Single("debug"));
                Logger.Log(5, "Setting debug level to {0}", debug);
            }

            if (myargs.Exists("path"))
            {
                dirpath = myargs.Single("path");
            }
            else
            {
                dirpath = "." + Path.DirectorySeparatorChar;
            }

            // A trailing separator is added so dirpath can be joined directly to a file name; for
            // example, -path /data/cdr becomes /data/cdr/.
            if (!dirpath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                dirpath = dirpath + Path.DirectorySeparatorChar;
            }

            Logger.Log(0, "Setting filestore path to {0}", dirpath);

            // Both hours are parsed before either is checked, because each check compares against
            // the other's new value; for example, -begin 21 alone against the default end of 20
            // fails the end check.
            int b = begin;
            int e = end;

            if (myargs.Exists("begin"))
            {
                b = int.Parse(myargs.Single("begin"));
            }

            if (myargs.Exists("end"))
            {
                e = int.Parse(myargs.Single("end"));
            }

            // End must be 1 to 24 and above begin, so a window across midnight such as -begin 22
            // -end 6 is rejected.
            if ((e > b) && (e > 0) && (e <= 24))
            {
                end = e;
            }
            else
            {
                Logger.Log(0, "Invalid parameter for end hour.  Must be 0-24h and greater than begin hour.");
                return;
            }

            // Begin must be 0 to 23 and below end.
            if ((b < e) && (b >= 0) && (b < 24))
            {
                begin = b;
            }
            else
            {
                Logger.Log(0, "Invalid parameter for start hour.  Must be 0-24h and less than end hour.");
                return;
            }

            // Without -interval the value stays 0, which selects single-shot mode.
            if (myargs.Exists("interval"))
            {
                int i = int.Parse(myargs.Single("interval"));
                if (i >= MIN_INT && i <= MAX_INT)
                {
                    interval = i;
                }
                else
                {
                    Logger.Log(0, "Invalid parameter for interval in minutes.  Must be 10-360min");
                    return;
                }
            }

            if (interval > 0)
            {
                Logger.Log(0, "Setting Timer Period {0}h to {1}h, {2}min interval", begin, end, interval);
            }
            else
            {
                Logger.Log(0, "Single Shot Mode.  (set time: parameters to enable repetition).");
            }

            if (myargs.Exists("offset"))
            {
                prevMonOffset = int.Parse(myargs.Single("offset"));
                Logger.Log(0, "Setting History File offset to -{0}", prevMonOffset);
            }
            // SFTP settings are taken only when host, user and password are all present; port,
            // path and host key otherwise keep their defaults.
            if (myargs.Exists("sh") && myargs.Exists("su") && myargs.Exists("sp"))
            {
                ssh_host = myargs.Single("sh");
                ssh_user = myargs.Single("su");
                ssh_pass = myargs.Single("sp");
                if (myargs.Exists("sport")) ssh_port = int.Parse(myargs.Single("sport"));
                if (myargs.Exists("spath")) ssh_path = myargs.Single("spath");
                if (myargs.Exists("skey")) ssh_hostkey = myargs.Single("skey");
                sftp = true;
                Logger.Log(0, "Uploading files as {3} to server: {0}:{1}{4}{2}", ssh_host, ssh_port, ssh_path, ssh_user, Path.DirectorySeparatorChar);
            }

            // Both -u and -p are required; without them the program exits before any network work.
            if (myargs.Exists("u") && myargs.Exists("p"))
            {
                username = myargs.Single("u");
                password = myargs.Single("p");
                Logger.Log(0, "Setting authorized account to: {0}", username);
            }
            else
            {
                Logger.Log(0, "No valid login credentials found.  Exiting.");
                return;
            }

            dynamic license;

            do
            {
                DateTime now = DateTime.Now;
                // start is today at begin:00, so span is the time elapsed since the window opened,
                // and it is negative before the window opens.
                DateTime start = new DateTime(now.Year, now.Month, now.Day, begin, 0, 0, now.Kind);
                TimeSpan span = now - start;
                // Gives the minutes to the next multiple of interval counted from begin. With
                // begin 8 and interval 60 at 10:25:40, span is 2:25:40 and 145 % 60 = 25, so the
                // wait is 35 minutes, giving 11:00:40. Removing span's 40 seconds below gives
                // 11:00:00. With interval 0 the result is 0, and nextTrigger equals now.
                int nextCheckInMinutes = (interval > 0) ? (interval - (span.Hours * 60 + span.Minutes) % interval) : 0;
                DateTime nextTrigger = now + TimeSpan.FromMinutes(nextCheckInMinutes > 0 ? nextCheckInMinutes : interval);
                // subtract seconds so we don't spin twice.
                nextTrigger = nextTrigger - TimeSpan.FromSeconds(span.Seconds);
                Logger.Log(5, " next event at: {0}", nextTrigger);

                // Single-shot runs ignore the window; otherwise the end hour itself is included,
                // so with end 20 a pass at 20:30 still does its work.
                if (interval == 0 || (now.Hour >= begin && now.Hour <= end))
                {
                    bool LoggedIn = false;
                    // tries is raised before each attempt and the loop runs while tries <=
                    // MAX_RETRY, which gives three attempts when MAX_RETRY is 3; a thrown
                    // exception counts as a failed attempt.
                    int tries = 1;
                    do
                    {
                        Logger.Log(0, "Initiating connection...");
                        tries++;
                        try
                        {
                            LoggedIn = WebRoutines.Login(username, password, ref token, ref cookiejar, proxyObject);
                            if (!LoggedIn)
                            {
                                Logger.Log(1, "  retrying {0}", tries);
                            }
                        }
                        catch (Exception)
                        {
                            Logger.Log("Error attempting to login to SIP Portal website");
                            if (!LoggedIn)
                            {
                                Logger.Log(1, "  retrying {0}", tries);
                            }
                        }
                    } while (!LoggedIn && tries <= MAX_RETRY);
                    if (!LoggedIn)
                    {
                        Logger.Log("Aborting due to inability to login to SIP Portal website");
                        // break leaves the outer scheduling loop, so a login failure ends the
                        // program instead of waiting for the next interval.
                        break;
                    }

                    try
                    {
                        // The text returned by LicenseFile.validate is parsed as JSON, and its
                        // Perpetual, ValidTo and Type members are read through dynamic below.
                        license = JObject.Parse(LicenseFile.validate(licfile));
                    }
                    catch (Exception thrown)
                    {
                        Exception ex = thrown;
                        Logger.Log("ERROR: Invalid License File!");
                        Logger.Log(5, ex.Message);
                        Logger.Log("Exiting.");
                        break;
                    }

                    // While now is on or before ValidTo, the text reads as valid through that
                    // date; after it, a perpetual license reads Right to Use only and any other
                    // license reads Expired on ValidTo.
                    string validity = ((((bool)license.Perpetual) ? "Perpetual License: " : "License: ") + product + " has ");
                    validity = validity + ((DateTime.Now <= (DateTime)license.ValidTo) ? license.Type + " valid through " + license.ValidTo : ((bool)license.Perpetual ? "Right to Use only." : "Expired on " + license.ValidTo));

                    // The license line is logged only on passes that also fetch the history file.
                    if (checkPrevMonth) Logger.Log(validity);

                    // Only the Expired wording clears licensed, so a perpetual license past
                    // ValidTo still counts as licensed.
                    licensed = !validity.Contains("Expire");
                    if (licensed && checkPrevMonth) Logger.Log("For assistance please contact support@sommetconsulting.ca");

                    string wfr_guid = "";
                    string ch_guid = "";
                    string act_guid = "";
                    string co_guid = "";
                    string did_guid = "";
                    string year = "";
                    string mtd = "";
                    bool gotParams = false;

                    // Here tries starts at 1 and rises after each failure while the loop runs on
                    // tries < MAX_RETRY, which gives two attempts when MAX_RETRY is 3. When
                    // licensed is false no call is made, gotParams stays false and the run aborts
                    // after those attempts.
                    tries = 1;
                    do
                    {
                        try
                        {
                            if (licensed)
                            {
                                Logger.Log("Setting up...");
                                // GetGUIDs fills the GUIDs, year and mtd through ref, and these
                                // same variables are then passed to both downloads.
                                gotParams = WebRoutines.GetGUIDs(token,
                                ref wfr_guid, ref ch_guid, ref act_guid, ref co_guid, ref did_guid, ref year, ref mtd, ref cookiejar, proxyObject);
                            }
                            if (!gotParams)
                            {
                                tries++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error navigating SIP Portal");
                            Logger.Log(5, ex.Message);
                            if (!gotParams)
                            {
                                tries++;
                                Logger.Log(0, "  retrying {0}", tries);
                            }
                        }
                    } while (!gotParams && tries < MAX_RETRY);
                    if (!gotParams)
                    {
                        Logger.Log("Aborting due to inability to navigate SIP Portal.");
                        break;
                    }

                    // This fixed name is passed with dirpath to GetMTDFile, and the step gets the
                    // same two attempts as the GUID lookup.
                    string filename = "CURRENT.csv";
                    bool gotMTDFile = false;

                    tries = 1;
                    do
                    {
                        try
                        {
                            if (licensed)
                            {
                                gotMTDFile = WebRoutines.GetMTDFile(dirpath, filename, token,
                                                ref act_guid, ref co_guid, ref did_guid, ref year, ref mtd, ref cookiejar, proxyObject);
                            }
                            if (!gotMTDFile)
                            {
                                tries++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error attempting to download MTD File.");
                            Logger.Log(5, ex.Message);
                            if (!gotMTDFile)
                            {
                                tries++;
                                Logger.Log(0, "  retrying {0}", tries);
                            }
                        }
                    } while (!gotMTDFile && tries < MAX_RETRY);
                    if (!gotMTDFile)
                    {
                        Logger.Log("Exiting due to inability to download Month-to-Date file.");
                        break;
                    }

                    bool gotCDRHistoryFile = false;

                    tries = 1;
                    do
                    {
                        try
                        {
                            // When the history file is not due, the step counts as done without a
                            // call, so timed passes after the first go straight past it.
                            if (checkPrevMonth && licensed)
                            {
                                filename = "";
                                gotCDRHistoryFile = WebRoutines.GetCDRHistoryFile(dirpath, filename, prevMonOffset, token,
                                                ref act_guid, ref co_guid, ref did_guid, ref year, ref mtd, ref cookiejar, proxyObject);
                            }
                            else
                            {
                                gotCDRHistoryFile = true;
                            }
                            if (!gotCDRHistoryFile)
                            {
                                tries++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error attempting to download History File.");
                            Logger.Log(5, ex.Message);
                            if (!gotCDRHistoryFile)
                            {
                                tries++;
                                Logger.Log(0, "  retrying {0}", tries);
                            }
                        }
                    } while (!gotCDRHistoryFile && tries < MAX_RETRY);
                    if (!gotCDRHistoryFile)
                    {
                        Logger.Log("Aborting due to inability to download CDR Monthly History file.");
                        break;
                    }

                    // Turn off the disk I/O for this file on subsequent attempts.
                    checkPrevMonth = false;
                    Logger.Log(3, "Trigger hour {0} Now hour {1}", nextTrigger.Hour, now.Hour);
                    if (interval > 0)
                    {
                        Logger.Log(0, "Completed CDR processing.  Next event at {0:00}h{1:00}", nextTrigger.Hour, nextTrigger.Minute);
                    }
                    else
                    {
                        Logger.Log(0, "Completed CDR processing.");
                    }

                    // Logout is reached only after every step succeeds, because each failure above
                    // leaves through break before this point.
                    WebRoutines.Logout(token, ref cookiejar, ref proxyObject);
                }

                // The next trigger is computed again from the time after the work, because the
                // downloads may have pushed now past the trigger computed at the top.
                now = DateTime.Now;
                span = now - start;
                nextCheckInMinutes = (interval > 0) ? (interval - (span.Hours * 60 + span.Minutes) % interval) : 0;
                nextTrigger = now + TimeSpan.FromMinutes(nextCheckInMinutes > 0 ? nextCheckInMinutes : interval);
                // subtract seconds so we don't spin twice.
                nextTrigger = nextTrigger - TimeSpan.FromSeconds(span.Seconds);

                // Whenever now or the next trigger falls outside the window, the wait is stretched
                // to the next begin:00 instead of the next interval.
                if ((now.Hour < begin || now.Hour > end || nextTrigger.Hour < begin || nextTrigger.Hour > end) && interval > 0)
                {
                    nextTrigger = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
                    // The modulo wraps the wait to the correct day. At 21:xx with begin 8 it is
                    // (23 - 21 + 8) % 24 + 1 = 11 hours, giving 08:00 the next day. At 06:xx it is
                    // (23 - 6 + 8) % 24 + 1 = 2 hours, giving 08:00 the same day. At 08:xx it is 24
                    // hours, as 08:00 today has passed.
                    nextTrigger += TimeSpan.FromHours((23 - now.Hour + begin)%24 + 1);
                    Logger.Log(0, "Going to sleep until {0:00}h{1:00}", nextTrigger.Hour, nextTrigger.Minute);
                    // Reset this flag so we check one additional time per night.
                    checkPrevMonth = true;
                }

                // The outer loop repeats only when interval is set and either licensed or the
                // history flag is true, so single-shot mode ends after one pass.
                if (interval > 0)
                {
                    Logger.Log(5, " thread sleeping {0} ({1} - {2})", (nextTrigger - now), nextTrigger, now.ToString("HH:mm:ss.fff"));
                    token = "";
                    // The extra half second makes the wake land just after the trigger. A wake at
                    // 11:00:00.5 sees 180 % 60 = 0 and waits a full 60 minutes, while a wake at
                    // 10:59:59.9 would see 179 % 60 = 59 and run again a minute later.
                    Thread.Sleep(nextTrigger - now + TimeSpan.FromSeconds(0.5));
                }
            } while ((licensed || checkPrevMonth) && interval > 0);

        }
    }
}
