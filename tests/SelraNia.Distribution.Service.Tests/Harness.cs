/*
 * Shared test infrastructure: a PostgreSQL helper, a runner for the real service under
 * mono-service, and a local SMTP server. Every test uses the same database and resets it in its
 * constructor, so the assembly attribute turns off parallel test runs. ServiceRun copies the built
 * service into a private temp folder and rewrites its appSettings before Start; tests then poll
 * its log, signal it to stop, and dispose it to kill anything still running. SmtpSink serves one
 * connection at a time and keeps each DATA block decoded, for tests to poll with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.Distribution.Service.Tests
{
    /// <summary>The SelraNia test database (the one App.config names).</summary>
    internal static class Db
    {
        /// <summary>
        /// Exec and Scalar each open a new connection with it and close it on return.
        /// </summary>
        public const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=selrania;Username=selrania;Password=selrania";

        public static void Exec(string sql, params object[] args)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                var command = new NpgsqlCommand(sql, connection);
                // Arguments bind by position to @p0, @p1, ... in the SQL; a null argument is sent
                // as a database NULL.
                for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                var command = new NpgsqlCommand(sql, connection);
                for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                // Returns the first column of the first row; count(*) comes back as a long, which
                // the callers' casts rely on.
                return command.ExecuteScalar();
            }
        }

        /// <summary>Empties every SelraNia table (Quartz's tables too).</summary>
        public static void Reset()
        {
            // An anonymous PL/pgSQL block truncates each table in the public schema; cascade also
            // clears tables that reference it.
            Exec("do $$ declare t text; begin for t in select tablename from pg_tables where schemaname = 'public' loop execute 'truncate table ' || t || ' cascade'; end loop; end $$");
        }
    }

    /// <summary>The service started the way the README says: mono-service on a copy of its bin folder.</summary>
    internal sealed class ServiceRun : IDisposable
    {
        private readonly string folder;
        private Process process;

        public ServiceRun(Dictionary<string, string> settings = null)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            // Climbs five levels from the test output to the repository root and takes the service
            // build of the same configuration; for example, a test output ending in
            // bin/Debug/net48 reads from src/SelraNia.Distribution.Service/bin/Debug/net48.
            string source = Path.Combine(bin, "../../../../../src/SelraNia.Distribution.Service/bin", Path.GetFileName(Path.GetDirectoryName(bin)), "net48");
            // A fresh folder per run keeps each run's config, lock file and log apart.
            folder = Path.Combine(Path.GetTempPath(), "selrania-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only top-level files are copied; subfolders of the build output are not.
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string config = Path.Combine(folder, "SelraNia.Distribution.Service.exe.config");
            // The copied config must have an appSettings element, or the lookup below fails.
            XDocument xml = XDocument.Load(config);
            XElement appSettings = xml.Root.Element("appSettings");
            // TimerInterval 1, SmtpPort 0 and synchronous Exchange work are the defaults; the
            // caller's values replace them key by key.
            var all = new Dictionary<string, string> { ["TimerInterval"] = "1", ["SmtpPort"] = "0", ["wdeWorkAsynchronously"] = "false" };
            foreach (var pair in settings ?? new Dictionary<string, string>()) all[pair.Key] = pair.Value;
            foreach (var pair in all)
            {
                // Any existing entry for the key is removed first, so each key appears once, with
                // the test's value.
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == pair.Key).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", pair.Key), new XAttribute("value", pair.Value)));
            }
            xml.Save(config);
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(folder, "logs/SelraNia.Distribution.Service.log");
                if (!File.Exists(path)) return string.Empty;
                // The service keeps the log open for writing, so it is opened with ReadWrite
                // sharing; before the first write the log reads as empty.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        public bool HasExited { get { return process.HasExited; } }

        public void Start(string argument = "")
        {
            // Markers already in the log are counted first, so a restart in the same folder waits
            // for a new marker and not an old one.
            int started = CountOf(Log, "started successfully") + CountOf(Log, "failed to start");
            // A lock file left by an earlier run in this folder is removed so the new mono-service
            // process can start.
            File.Delete(Path.Combine(folder, "service.lock"));
            process = Process.Start(new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0}/service.lock -d:{0} SelraNia.Distribution.Service.exe {1}", folder, argument))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Both redirected streams are read and discarded so the child cannot block on a full
            // pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Returns on either marker, so callers check the log to see whether the start failed;
            // throws after 60 seconds.
            WaitFor(log => CountOf(log, "started successfully") + CountOf(log, "failed to start") > started);
        }

        public void WaitFor(Func<string, bool> condition, int seconds = 60)
        {
            // Polls the log every 200 ms; on timeout the exception carries the whole log.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition(Log))
            {
                if (DateTime.Now > end) throw new TimeoutException("The service log did not show what was awaited:\n" + Log);
                Thread.Sleep(200);
            }
        }

        public void WaitForLog(string text, int count = 1)
        {
            WaitFor(log => CountOf(log, text) >= count);
        }

        public static int CountOf(string text, string part)
        {
            // Counts non-overlapping occurrences from the length removed; for example,
            // "a.eml</b.eml</" with ".eml</" gives (14 - 2) / 6 = 2.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        public void Signal(string signal)
        {
            // Runs the kill command and waits only for that command to exit, not for the service.
            Process.Start("kill", "-" + signal + " " + process.Id).WaitForExit();
        }

        public void Stop()
        {
            Signal("TERM");
            // Waits up to 30 seconds and returns even if the service is still running.
            process.WaitForExit(30000);
        }

        public void Kill()
        {
            Signal("KILL");
            process.WaitForExit(30000);
        }

        public void Dispose()
        {
            // Kills only a started process that is still alive; a run that has already stopped is
            // left as it is.
            if (process != null && !process.HasExited) Kill();
        }
    }

    /// <summary>A small SMTP server on 127.0.0.1 that keeps the messages it receives.</summary>
    internal sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> messages = new List<string>();

        public SmtpSink()
        {
            listener.Start();
            // A background thread, so a sink that is never disposed does not keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can read it while the serving thread
        /// appends.
        /// </summary>
        public List<string> Messages { get { lock (messages) return messages.ToList(); } }

        public List<string> WaitFor(int count, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Messages.Count < count && DateTime.Now < end) Thread.Sleep(200);
            return Messages;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Connections are served one after another; a second client waits until the
                    // first sends QUIT or closes.
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.ASCII))
                    using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 sink");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Only DATA and QUIT are acted on. Every other command, EHLO included,
                            // gets a single 250 line, so clients see no extensions.
                            string verb = line.Split(' ')[0].ToUpperInvariant();
                            if (verb == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                var data = new StringBuilder();
                                while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                                lock (messages) messages.Add(Decode(data.ToString()));
                                writer.WriteLine("250 kept");
                            }
                            else if (verb == "QUIT")
                            {
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else writer.WriteLine(verb == "EHLO" ? "250 sink" : "250 ok");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        /// <summary>The message with its base64 parts and encoded-word headers decoded.</summary>
        private static string Decode(string message)
        {
            // Replaces each =?utf-8?B?...?= encoded word with its UTF-8 text, so headers such as
            // Subject read as plain text.
            message = System.Text.RegularExpressions.Regex.Replace(message, @"=\?utf-8\?B\?([^?]*)\?=", m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // In each quoted-printable part, the body lines after the part's headers and blank
            // line, up to a "--" boundary, lose their "=\n" soft breaks, and each =XX becomes the
            // character with that hex code.
            message = System.Text.RegularExpressions.Regex.Replace(message, @"(Content-Transfer-Encoding: quoted-printable\r?\n(?:[^\r\n]+\r?\n)*\r?\n)((?:(?!--)[^\n]*\n)+)",
                m => m.Groups[1].Value + System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value.Replace("=\n", ""), "=([0-9A-F]{2})", h => ((char)Convert.ToInt32(h.Groups[1].Value, 16)).ToString()), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Each base64 part's body is joined and decoded as UTF-8, and gets a trailing newline
            // so the next boundary stays on its own line.
            return System.Text.RegularExpressions.Regex.Replace(message, @"(Content-Transfer-Encoding: base64\r?\n(?:[^\r\n]+\r?\n)*\r?\n)([A-Za-z0-9+/=\r\n]+)",
                m => m.Groups[1].Value + Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value.Replace("\r", "").Replace("\n", ""))) + "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept throw, which ends the serving thread.
            listener.Stop();
        }
    }
}
