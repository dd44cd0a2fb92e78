using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text;

using Newtonsoft.Json.Linq;

namespace cdrtool
{
    /// <summary>
    /// Talks to the SIP Portal website below PortalUrl: login with the mailed code, the account's
    /// report ids, the CDR downloads and logout.
    /// </summary>
    class WebRoutines
    {
        public static string portalUrl = ConfigurationManager.AppSettings["PortalUrl"];

        public static bool Login(string username, string password, ref string token, ref CookieContainer cookiejar, WebProxy proxy)
        {
            using (HttpWebResponse response = Send("POST", "login", "", "username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password), cookiejar, proxy))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Logger.Log(0, "Login refused by SIP Portal ({0})", (int)response.StatusCode);
                    return false;
                }
            }

            // The portal now mails a six-digit code, which is handed back to finish the login.
            cdrtool.mfa = Gmail.GetMail().Result;

            using (HttpWebResponse response = Send("POST", "login/mfa", "", "code=" + Uri.EscapeDataString(cdrtool.mfa), cookiejar, proxy))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Logger.Log(0, "MFA code refused by SIP Portal ({0})", (int)response.StatusCode);
                    return false;
                }
                JObject answer = Read(response);
                token = (string)answer["token"];
                cdrtool.company = (string)answer["company"];
            }
            return true;
        }

        public static bool GetGUIDs(string token, ref string wfr_guid, ref string ch_guid, ref string act_guid, ref string co_guid, ref string did_guid, ref string year, ref string mtd, ref CookieContainer cookiejar, WebProxy proxy)
        {
            using (HttpWebResponse response = Send("GET", "cdr", token, null, cookiejar, proxy))
            {
                if (response.StatusCode != HttpStatusCode.OK) return false;

                JObject answer = Read(response);
                wfr_guid = (string)answer["wfr_guid"];
                ch_guid = (string)answer["ch_guid"];
                act_guid = (string)answer["act_guid"];
                co_guid = (string)answer["co_guid"];
                did_guid = (string)answer["did_guid"];
                year = (string)answer["year"];
                mtd = (string)answer["mtd"];
                return new[] { wfr_guid, ch_guid, act_guid, co_guid, did_guid, year, mtd }.All(v => !string.IsNullOrEmpty(v));
            }
        }

        public static bool GetMTDFile(string dirpath, string filename, string token, ref string act_guid, ref string co_guid, ref string did_guid, ref string year, ref string mtd, ref CookieContainer cookiejar, WebProxy proxy)
        {
            return GetFile(dirpath, filename, token, act_guid, co_guid, did_guid, year, mtd, cookiejar, proxy);
        }

        public static bool GetCDRHistoryFile(string dirpath, string filename, int prevMonOffset, string token, ref string act_guid, ref string co_guid, ref string did_guid, ref string year, ref string mtd, ref CookieContainer cookiejar, WebProxy proxy)
        {
            // Counted back from this month, e.g. 1 before January 2027 is December 2026.
            DateTime month = new DateTime(int.Parse(year), int.Parse(mtd), 1).AddMonths(-prevMonOffset);
            return GetFile(dirpath, filename, token, act_guid, co_guid, did_guid, month.Year.ToString(), month.Month.ToString(), cookiejar, proxy);
        }

        public static bool Logout(string token, ref CookieContainer cookiejar, ref WebProxy proxy)
        {
            using (HttpWebResponse response = Send("POST", "logout", token, "", cookiejar, proxy))
            {
                return response.StatusCode == HttpStatusCode.OK;
            }
        }

        /// <summary>
        /// Saves one month's CSV as dirpath + filename, or under the portal's name when filename is
        /// empty, then hands the same bytes to the SFTP server when cdrtool.sftp is set.
        /// </summary>
        private static bool GetFile(string dirpath, string filename, string token, string act_guid, string co_guid, string did_guid, string year, string month, CookieContainer cookiejar, WebProxy proxy)
        {
            byte[] data;
            using (HttpWebResponse response = Send("GET", string.Join("/", "cdr", act_guid, co_guid, did_guid, year, month), token, null, cookiejar, proxy))
            {
                if (response.StatusCode != HttpStatusCode.OK) return false;

                if (filename == "") filename = new ContentDisposition(response.Headers["Content-Disposition"]).FileName;
                using (MemoryStream body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    data = body.ToArray();
                }
            }

            File.WriteAllBytes(dirpath + filename, data);
            Logger.Log(1, "Saved {0}{1} ({2} bytes)", dirpath, filename, data.Length);

            if (cdrtool.sftp)
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    SftpUploader.Upload_stream(ms, Path.Combine(cdrtool.ssh_path, filename), cdrtool.ssh_host, cdrtool.ssh_port, cdrtool.ssh_user, cdrtool.ssh_pass);
                }
            }
            return true;
        }

        /// <summary>
        /// A refused call comes back as its response, not as an exception, so callers read its
        /// status; a portal that cannot be reached still throws.
        /// </summary>
        private static HttpWebResponse Send(string method, string path, string token, string form, CookieContainer cookiejar, WebProxy proxy)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(portalUrl + path);
            request.Method = method;
            request.CookieContainer = cookiejar;
            request.Timeout = cdrtool.webMaxWait * 1000;
            if (proxy != null) request.Proxy = proxy;
            if (token != "") request.Headers.Add("Authorization", "Bearer " + token);
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        private static JObject Read(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
    }
}
