/*
 * Waits for a one-time code sent by email. It authorizes read-only Gmail access with a cached
 * OAuth token, then polls the inbox for mail from one sender that arrived after polling began, and
 * takes a six-digit code from the newest message's snippet. GetMail returns that code as text, or
 * an empty string when the wait runs out or nothing matches. GetPlainTextFromMessageParts walks a
 * message's MIME parts and hands the first plain-text body to Base64UrlDecode.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using System.Text;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Util.Store;
using System.Text.RegularExpressions;

namespace cdrtool
{
    class Gmail
    {
        static string[] Scopes = { GmailService.Scope.GmailReadonly };
        static string ApplicationName = "Gmail API .NET Quickstart";
        /// <summary>
        /// credentials.json must exist in the working directory, or the FileStream throws before
        /// any polling starts. After that the loop waits at most about cdrtool.mfa_delay seconds.
        /// </summary>
        public static async Task<string> GetMail()
        {
            string mfa_code = "";
            UserCredential credential;

            using (var stream = new FileStream("credentials.json", FileMode.Open, FileAccess.Read))
            {
                // Because the second FileDataStore argument is true, this path is used exactly as
                // given. The token is cached under token.json, and later runs reuse it.
                string credPath = "token.json";

                credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    GoogleClientSecrets.FromStream(stream).Secrets,
                    Scopes,
                    "user",
                    CancellationToken.None,
                    new FileDataStore(credPath, true));
            }

            // Create Gmail API service.
            var service = new GmailService(new Google.Apis.Services.BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName,
                // Absent, the library's own default (Google) stands.
                BaseUri = System.Configuration.ConfigurationManager.AppSettings["GmailUrl"],
            });

            DateTime afterTimestamp = DateTime.Now;

            // The cast applies the local offset, so the result is true Unix seconds. The after:
            // query then matches only mail that arrived once waiting began, never an older code.
            long afterUnixTimestamp = ((DateTimeOffset)afterTimestamp).ToUnixTimeSeconds();

            Logger.Log(1,"Awaiting MFA email (max {0}s)", cdrtool.mfa_delay);

            bool repeat = false;
            // count is the number of seconds of waiting still allowed, decreased only when a poll
            // finds no list.
            int count = cdrtool.mfa_delay;

            do
            {
                var request = service.Users.Messages.List("me");
                request.Q = string.Format("after:{0} from:\"Rogers SIP Portal\" ", afterUnixTimestamp);
                var response = await request.ExecuteAsync();

                var messages = response.Messages?.OrderByDescending(m => m.InternalDate).ToList();

                // Only a null list, meaning the query matched nothing, keeps the loop going. Once
                // any message is listed, this pass is the last one, whether or not a code is
                // found.
                repeat = (messages == null);
                if (messages != null && messages.Any())
                {
                    // The first message in the list is the most recent one.
                    var mostRecentMessage = messages.First();

                    // Now let's retrieve its content.
                    var message = await service.Users.Messages.Get("me", mostRecentMessage.Id).ExecuteAsync();
                    try
                    {
                        // The greedy .+ gives back only as much as it must, so the group takes the
                        // last six-digit run after the phrase. For example, a snippet ending "Your
                        // Portal code is 048213" yields "048213".
                        Regex codePattern = new Regex(".*Your Portal.+([0-9]{6})");
                        Match m = codePattern.Match(message.Snippet);
                        if (m.Success)
                        {
                            Group g = m.Groups[1];

                            Logger.Log(6, $"Regex Match {m.Success} / Group Count {m.Groups.Count} / Captures Count {m.Captures.Count} / result={g.Value}");
                            int code = Convert.ToInt32(g.Value);
                            if (code>=0 && code <=999999) Logger.Log(5, "Code found successfully {0}", code); 

                            // The matched text is returned instead of the int, so a leading zero
                            // survives. The parsed number only feeds the log lines.
                            mfa_code = g.Value;
                            repeat = false;
                        }
                        else
                        {
                            Logger.Log(1, "No code found in email.");
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged and the loop still ends, because repeat was
                        // already set false for a non-null list.
                        Logger.Log(0,"Error parsing Gmail. {0}",ex.Message);
                    }
                }
                else
                {
                    int incr = 1;
                    // The first five empty polls step one second each, and later ones step five
                    // seconds. With mfa_delay 30, count goes 29…25, then 20, 15, 10, 5, 0, and the
                    // loop stops after about 30 seconds.
                    if (count <= cdrtool.mfa_delay - 5) incr = 5;
                    count -= incr;
                    Thread.Sleep(1000 * incr);
                    Logger.Log(1, "No message found for {0}s", cdrtool.mfa_delay - count);
                }
            } while (repeat && count > 0);

            // Logged at level 0 even when no code was found, in which case the empty string is
            // shown and returned.
            Logger.Log(0, "Emailed MFA Code : {0}", mfa_code);
            return mfa_code;
        }

        /// <summary>
        /// Depth-first search: the first text/plain part that carries data wins, and nested
        /// multipart children are searched in order. A null list, or a tree with no such part,
        /// gives an empty string.
        /// </summary>
        private static string GetPlainTextFromMessageParts(IList<MessagePart> parts)
        {
            if (parts == null)
            {
                return string.Empty;
            }

            foreach (var part in parts)
            {
                if (part.MimeType == "text/plain" && part.Body != null && part.Body.Data != null)
                {
                    return Base64UrlDecode(part.Body.Data);
                }
                else if (part.Parts != null)
                {
                    var plainText = GetPlainTextFromMessageParts(part.Parts);
                    if (!string.IsNullOrEmpty(plainText))
                    {
                        return plainText;
                    }
                }
            }

            return string.Empty;
        }

        private static string Base64UrlDecode(string input)
        {
            // Replace characters for standard Base64
            string output = input.Replace('-', '+').Replace('_', '/');
            // URL-safe Base64 drops padding, so it is restored from the remainder. For example,
            // "SGk" has length 3, becomes "SGk=", and decodes to "Hi"; a remainder of 0 needs
            // nothing.
            switch (output.Length % 4)
            {
                case 2: output += "=="; break;
                case 3: output += "="; break;
            }

            // A remainder of 1 is never valid Base64, so FromBase64String throws FormatException
            // for it.
            byte[] decodedBytes = Convert.FromBase64String(output);
            return Encoding.UTF8.GetString(decodedBytes);
        }

    }
}
