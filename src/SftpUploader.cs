/*
 * Uploads a memory stream or a local file to an SFTP server. All four upload methods wire every
 * client to CheckHostKey, which accepts the server only when its fingerprint equals
 * cdrtool.ssh_hostkey. Upload_stream builds a ConnectionInfo with BuildConnectionInfo and connects
 * through TrySftpConnectWithHardTimeout. The other three construct clients directly,
 * Upload_stream_linear through CreateClient, and retry Connect themselves. Errors are logged
 * rather than returned, so callers learn the outcome only from the log.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace cdrtool
{
    public class SftpUploader
    {
        /// <summary>
        /// Upload_stream_linear gets its clients here, with a 15-second connect timeout, a
        /// 30-second limit per SFTP operation and a keepalive every 10 seconds.
        /// </summary>
        private static SftpClient CreateClient(string host, int port, string username, string password)
        {
            var client = new SftpClient(host, port, username, password);
            client.HostKeyReceived += CheckHostKey;

            // Set both keepalive and timeouts
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
            client.OperationTimeout = TimeSpan.FromSeconds(30);
            client.KeepAliveInterval = TimeSpan.FromSeconds(10);

            return client;
        }

        /// <summary>
        /// The server is trusted only when its host key's SHA256 fingerprint, as ssh-keygen -l
        /// prints it, is the one given with -skey; the fingerprint of a refused key is logged.
        /// </summary>
        private static void CheckHostKey(object sender, HostKeyEventArgs e)
        {
            // The + binds before ==, so the "SHA256:"-prefixed fingerprint is compared as one
            // string. A null ssh_hostkey therefore never matches.
            e.CanTrust = "SHA256:" + e.FingerPrintSHA256 == cdrtool.ssh_hostkey;
            if (!e.CanTrust) Logger.Log(0, "  host key SHA256:{0} is not the -skey fingerprint", e.FingerPrintSHA256);
        }


        public static ConnectionInfo BuildConnectionInfo(
            string host,
            int port,
            string username,
            string password,
            PrivateKeyFile privateKeyFile = null)
        {
            // Methods are listed in this order: private key, then keyboard-interactive, then plain
            // password. With no key and an empty password, the list stays empty.
            var authMethods = new List<AuthenticationMethod>();

            // Private key (if provided)
            if (privateKeyFile != null)
                authMethods.Add(new PrivateKeyAuthenticationMethod(username, privateKeyFile));

            // Password authentication
            if (!string.IsNullOrEmpty(password))
            {
                // Keyboard-interactive must respond with the password
                var kbd = new KeyboardInteractiveAuthenticationMethod(username);

                // Some servers ask for the password through keyboard-interactive prompts. Every
                // prompt gets the same password, whatever it asks.
                kbd.AuthenticationPrompt += (s, e) =>
                {
                    foreach (var prompt in e.Prompts)
                    {
                        // Respond to all prompts with password
                        prompt.Response = password;
                    }
                };

                authMethods.Add(kbd);

                // Add password auth as fallback
                authMethods.Add(new PasswordAuthenticationMethod(username, password));
            }

            return new ConnectionInfo(
                host,
                port,
                username,
                authMethods.ToArray())
            {
                Timeout = TimeSpan.FromSeconds(30),   // connection timeout
                RetryAttempts = 1               // SFTP retries → avoid
            };
        }

        /// <summary>
        /// Connect runs on a worker task so that a stalled handshake cannot block past
        /// timeoutSeconds. The client variable is declared inside the loop, so each closure and
        /// continuation sees only its own attempt's client. In the worst case, five attempts at 120
        /// seconds each plus a 5-second cooldown after every attempt take 625 seconds before null
        /// is returned.
        /// </summary>
        public static SftpClient TrySftpConnectWithHardTimeout(
    ConnectionInfo connectionInfo,
    int maxAttempts,
    int timeoutSeconds)
        {
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                SftpClient client = null;

                try
                {
                    var task = Task.Run(() =>
                    {
                        client = new SftpClient(connectionInfo);
                        client.HostKeyReceived += CheckHostKey;
                        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
                        client.KeepAliveInterval = TimeSpan.FromSeconds(15);

                        client.Connect();
                        // No other operations yet

                    });

                    // Wait returns false on timeout. A Connect failure, such as a refused host
                    // key, surfaces as an exception from Wait and lands in the catch below.
                    bool finished = task.Wait(TimeSpan.FromSeconds(timeoutSeconds));

                    if (!finished)
                    {
                        // client can still be null if the task had not constructed it yet, or it
                        // may connect later; disposing it now and again once the task ends
                        // releases the socket of the stalled attempt.
                        try { client?.Dispose(); } catch { }
                        task.ContinueWith(t => { try { client?.Dispose(); } catch { } });
                    }
                    else
                    {
                        // Only a Connect that returned within the timeout reaches here, so the
                        // caller owns a connected client and must dispose it.
                        return client; // SUCCESS
                    }
                }
                catch
                {
                    try { client?.Dispose(); } catch { }
                }

                // The cooldown also runs after the final attempt, before null is returned.
                Thread.Sleep(5000); // cooldown
            }

            return null; // All attempts failed
        }



        public static void Upload_stream(MemoryStream ms, string filename, string host, int port, string username, string password)
        {
            int max_attempts = 5;
            int connect_timeout_seconds = 120;

            try
            {

                var connectionInfo = BuildConnectionInfo(
                    host,
                    port,
                    username,
                    password,
                    null // or PrivateKeyFile
                );


                SftpClient client = null;
                try
                {
                    // TrySftpConnectWithHardTimeout catches every exception itself, so a failed
                    // connection shows up as null rather than through this catch.
                    client = TrySftpConnectWithHardTimeout(connectionInfo, maxAttempts: max_attempts, timeoutSeconds: connect_timeout_seconds);
                }

                catch (SshConnectionException ex)
                {
                    Logger.Log(1, "  connection exception ({0}) : {1}", "", ex.Message);
                }

                if (client == null)
                {
                    Logger.Log(1, "  null connection exception.  Transfer failed.");
                    return;
                }

                try
                {
                    // The callback receives the cumulative number of bytes sent. For example, 1
                    // 250 000 of 2 500 000 bytes logs 50%. Upload starts at the stream's current
                    // Position.
                    client.UploadFile(ms, filename, delegate (ulong uploaded)
                    {
                        Logger.Log(5, $"Uploaded {(uploaded / (double)ms.Length) * 100}% of the file.");
                    });
                    // Logged only when UploadFile returned. The size uses integer division, e.g. 2
                    // 500 000 bytes logs 2441KB.
                    Logger.Log(1, "  -- uploaded: {0} ({3}KB) to {1}:{2}", filename, host, port, ms.Length / 1024);
                }
                catch (SshException ex)
                {
                    Logger.Log(0, " SSH upload Exception {0}:{1}", ex.Message, ex.InnerException?.Message);
                }

                // Disconnect from the SFTP server
                client.Disconnect();
                Logger.Log(" SSH Disconnected");
                try { client?.Dispose(); } catch { }

            }
            catch (Exception exp)
            {
                // Catches anything else, including failures from Disconnect, so this method never
                // throws to its caller.
                Logger.Log(0, "SFTP exception {0}:{1}", exp.Message, exp.InnerException?.Message);
            }
        }

        /// <summary>
        /// Each pass gets a fresh client from CreateClient. The using block disposes it when a
        /// continue, a return or an exception leaves the pass.
        /// </summary>
        public static void Upload_stream_linear(MemoryStream ms, string filename, string host, int port, string username, string password)
        {
            int attempt = 0;
            
            int max_attempts = 5;

            while (true) // loop until connected or attempts exhausted
            {
                try
                {
                    using (var client = CreateClient(host, port, username, password))
                    {
                        // Connection failures are counted only here, so they alone give up once
                        // attempt reaches 10.
                        attempt++;

                        try
                        {
                            client.Connect();
                        }
                        catch (SshConnectionException ex)
                        {
                            Logger.Log(1, "  connection exception ({0}) : {1}", attempt, ex.Message);
                        }

                        if (!client.IsConnected)
                        {
                            Logger.Log(1, $"  connection failure {attempt}");

                            if (attempt < 10)
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(5));
                                continue; // retry loop
                            }
                            else
                            {
                                return; // give up after 10 attempts
                            }
                        }

                        try
                        {
                            // A retry sends the whole stream again, not the rest of a broken one.
                            ms.Position = 0;
                            client.UploadFile(ms, filename, delegate (ulong uploaded)
                            {
                                Logger.Log(5, $"Uploaded {(uploaded / (double)ms.Length) * 100}% of the file.");
                            });
                        }
                        catch (SshException ex)
                        {
                            Logger.Log(0, " SSH upload Exception {0}:{1}", ex.Message, ex.InnerException?.Message);
                            // Rethrown so the outer catch logs it and the shared counter below
                            // decides whether to retry.
                            throw;
                        }

                        Logger.Log(1, "  -- uploaded: {0} ({3}KB) to {1}:{2}", filename, host, port, ms.Length / 1024);

                        client.Disconnect();
                        Logger.Log(" SSH Disconnected");


                        return; // done — exit method
                    }
                }
                catch (Exception exp)
                {
                    Logger.Log(0, "SFTP exception {0}:{1}", exp.Message, exp.InnerException?.Message);
                }

                // An exception that reaches here was already counted at the start of its pass, so
                // each such pass adds two. Three failing uploads bring attempt to 2, then 4, then
                // 6, and the third one stops.
                attempt++;
                if (attempt >= max_attempts)
                {
                    Logger.Log(0, "Failed to Connect after 10 attempts.");
                    return;
                }

                Logger.Log(1, "  ...retrying ({0})", attempt);
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// One client is reused for up to ten Connect calls, with 5 seconds between failures. Any
        /// exception other than SshConnectionException leaves the loop at once and is logged by the
        /// outer catch.
        /// </summary>
        public static void Upload_stream_old(MemoryStream ms, string filename, string host, int port, string username, string password)
        {
            try
            {
                using (var client = new SftpClient(host, port, username, password))
                {
                    client.HostKeyReceived += CheckHostKey;
                    client.OperationTimeout = TimeSpan.FromSeconds(30);
                    client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);

                    int connectionCount = 0;

                    do
                    {
                        connectionCount++;
                        try
                        {
                            client.Connect();
                        }
                        catch (SshConnectionException ex)
                        {
                            Logger.Log(1, "  retrying ({0}) : {1}", connectionCount, ex.Message);
                            Thread.Sleep(TimeSpan.FromSeconds(5));
                        }
                    } while (connectionCount < 10 && !client.IsConnected);

                    if (!client.IsConnected)
                    {
                        // Caught by the outer catch, which logs only the message.
                        throw new Exception("Failed to Connect after 10 attempts.");
                    }

                    Logger.Log(" SSH Connected");

                    try
                    {
                        client.UploadFile(ms, filename, delegate (ulong uploaded)
                        {
                            Logger.Log(5, $"Uploaded {(uploaded / (double)ms.Length) * 100}% of the file.");
                        });
                        Logger.Log(1, "  -- uploaded: {0} ({3}KB) to {1}:{2}", filename, host, port, ms.Length / 1024);
                    }
                    catch (SshException ex)
                    {
                        Logger.Log(0, " SSH upload Exception {0}:{1}", ex.Message, ex.InnerException?.Message);
                    }

                    Logger.Log(" SSH Disconnected");
                    client.Disconnect();
                }
            }
            catch (Exception exp)
            {
                Logger.Log(exp.Message);
            }
        }

        /// <summary>
        /// The local file is opened before connecting, so a missing file throws at once and is
        /// printed to the console rather than the log. The remote name is the file's own name
        /// inside a fixed absolute folder.
        /// </summary>
        public static void Upload_file(string fileToUpload, string host, int port, string username, string password)
        {

            try
            {
                using (var client = new SftpClient(host, port, username, password))
                using (FileStream fs = new FileStream(fileToUpload, FileMode.Open))
                {
                    client.HostKeyReceived += CheckHostKey;
                    // Connect to the SFTP server

                    client.OperationTimeout = TimeSpan.FromSeconds(30);

                    int conn_count = 0;
                    do
                    {
                        try
                        {
                            conn_count++;
                            client.Connect();
                        }
                        catch (SshConnectionException ex)
                        {
                            Logger.Log(1, "  retrying in 5s ({0}) : {1}", conn_count, ex.Message);
                            Thread.Sleep(TimeSpan.FromSeconds(5));
                        }
                    }
                    while (conn_count < 10 && ((!client.IsConnected)));
                    if (!client.IsConnected) throw new Exception("Failed to Connect after 10 attempts.");
                    Logger.Log(" SSH Connected");

                    try
                    {
                        client.UploadFile(fs, "/Syrono/" + Path.GetFileName(fileToUpload), delegate (ulong uploaded)
                        {
                            Logger.Log(5, $"Uploaded {(uploaded / (double)fs.Length) * 100}% of the file.");
                        });
                        Logger.Log(1, " uploaded: {0}", fileToUpload);
                    }
                    catch (SshException ex)
                    {
                        Logger.Log(0, " SSH Exception {0}:{1}", ex.Message, ex.InnerException?.Message);
                    }

                    // Disconnect from the SFTP server
                    client.Disconnect();
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }
    }
}
