/*
 * Runs the client's service code against a live server process and an isolated registry, and
 * records its log. The static constructor runs once per test process. It puts the stubs directory
 * at the front of PATH, points MONO_REGISTRY_PATH at a fresh temporary folder, and routes every
 * NLog event into a shared in-memory list. Each Harness then makes its own temp folder, starts
 * FlowRemoteServer.exe under mono on a free loopback port, and resets the registry key and the
 * log. Tests configure the client through the indexer and Outbox, then read Committed, Errors and
 * Log. Dispose stops the server and deletes the folder, and parallel tests are disabled because
 * the log, environment and registry are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using Microsoft.Win32;

using NLog;
using NLog.Config;
using NLog.Targets;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowRemoteClient.Tests
{
    // Calls OnStart and OnStop as the service host does.
    class TestService : FlowRemote
    {
        public void RunOnStart()
        {
            // An empty array means the service starts with no arguments.
            OnStart(new string[0]);
        }

        public void RunOnStop()
        {
            OnStop();
        }
    }

    /// <summary>
    /// The registry under a test MONO_REGISTRY_PATH, the server stand-in on a free loopback port with
    /// a data folder of one registered client, and the service's log in memory.
    /// </summary>
    sealed class Harness : IDisposable
    {
        /// <summary>
        /// The constructor deletes this key under HKEY_LOCAL_MACHINE, so each Harness starts with
        /// no stored settings.
        /// </summary>
        const string KeyName = @"Software\More Software Solutions AS\FlowRemote";
        public static readonly char[] Passphrase = "PGP_PASSPHRASE_PLACEHOLDER".ToCharArray();
        /// <summary>
        /// Every access locks the list itself, so readers get a consistent copy while the service
        /// keeps logging.
        /// </summary>
        static readonly List<string> log = new List<string>();

        /// <summary>
        /// A random name per instance keeps concurrent or leftover runs apart; Dispose deletes it
        /// recursively.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Data;
        public readonly string Drop;
        public readonly string V1Url;
        public readonly string V2Url;
        readonly Process server;

        static Harness()
        {
            // First throws if the test assembly has no StubsDirectory metadata. Putting that
            // directory first in PATH makes its programs win over system ones of the same name.
            string stubs = typeof(Harness).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StubsDirectory").Value;
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Mono keeps its registry in files under this path, so a random folder gives this test
            // process a registry of its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            LoggingConfiguration configuration = new LoggingConfiguration();
            // Events of every level reach this target, and FormattedMessage has the parameters
            // already substituted.
            configuration.AddRuleForAllLevels(new MethodCallTarget("memory", (logEvent, parameters) =>
            {
                lock (log)
                {
                    log.Add(logEvent.FormattedMessage);
                }
            }));
            LogManager.Configuration = configuration;
        }

        public Harness()
        {
            Data = Path.Combine(Folder, "data");
            Drop = Path.Combine(Folder, "drop");
            Directory.CreateDirectory(Data);
            // The password holds & and <, which XML must escape, and tests check that secret7
            // never reaches the log. The drop folder is not created here.
            File.WriteAllLines(Path.Combine(Data, "client.properties"), new[] { "clientId=7", "clientCode=CODE7", "authUserName=user7",
                "authPassword=secret7&<", "refreshInterval=3600", "defaultDirectory=" + Drop });

            int port = FreePort();
            // The server takes the port and then the data folder, and both paths are quoted in
            // case they hold spaces.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlowRemoteServer.exe") + "\" " + port + " \"" + Data + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Without the mapping, a waiting file named ..\evil.txt stays a name on the server's side.
            start.EnvironmentVariables.Remove("MONO_IOMAP");
            server = Process.Start(start);
            ManualResetEvent listening = new ManualResetEvent(false);
            // Any line the server prints counts as ready. Later lines just set the already-set
            // event again.
            server.OutputDataReceived += (sender, e) => listening.Set();
            server.BeginOutputReadLine();
            // Waits up to 30 seconds before failing the constructor.
            Assert.True(listening.WaitOne(30000), "server stand-in did not start");
            // Both endpoints share one port, one path per service version, and tests pick one for
            // Registered.
            V1Url = "http://127.0.0.1:" + port + "/more/services/RemoteClient";
            V2Url = "http://127.0.0.1:" + port + "/ComposeServices/FlowRemoteService.svc";

            // Passing false avoids an exception when the key does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
            // Drops messages left by earlier tests so assertions see only this test's log.
            ClearLog();
        }

        public static string[] Log
        {
            get
            {
                lock (log)
                {
                    // Returns a copy, so callers can search it while logging goes on.
                    return log.ToArray();
                }
            }
        }

        public static void ClearLog()
        {
            lock (log)
            {
                log.Clear();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose. Stopping the listener frees the port for the server,
            // or leaves it as one nothing listens on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForLog(string text)
        {
            // Polls every 100 ms up to 600 times (about a minute), matching whole log lines
            // exactly, not substrings.
            for (int i = 0; i < 600 && !Log.Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(text, Log);
        }

        public object this[string name]
        {
            // OpenSubKey gives null for a missing key, so reading needs the key to exist; a
            // missing value reads as null.
            get { return Registry.LocalMachine.OpenSubKey(KeyName).GetValue(name); }
            // SetValue creates the key when needed and stores an int as a DWORD and a string as a
            // string value.
            set { Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + KeyName, name, value); }
        }

        // The settings of a client that is already registered with the stand-in.
        public void Registered(string endPointUrl)
        {
            // These match client.properties (clientId 7, CODE7), and Registered is stored as the
            // string "true".
            this["LicenseKey"] = "LIC-1";
            this["ClientId"] = 7;
            this["ClientCode"] = "CODE7";
            this["EndPointUrl"] = endPointUrl;
            this["Registered"] = "true";
            this["Debug"] = "true";
        }

        public void Outbox(string resultSet, string fileName, byte[] content)
        {
            // A result set like "1/2/3" becomes three nested folders under outbox.
            string folder = Path.Combine(Data, "outbox", resultSet);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "waiting"), content);
            // Under MONO_IOMAP a backslash in a name is read as a separator, so mv gives the name.
            Process.Start("mv", "\"" + Path.Combine(folder, "waiting") + "\" \"" + folder + "/" + fileName + "\"").WaitForExit();
        }

        public string[] Committed()
        {
            string committed = Path.Combine(Data, "committed");
            // Keeps paths exactly three levels below committed, so data/committed/1/2/3 gives
            // "1/2/3". It assumes '/' separators and throws if committed does not exist.
            return Directory.GetDirectories(committed, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(committed.Length + 1)).Where(path => path.Count(c => c == '/') == 2).OrderBy(path => path).ToArray();
        }

        public string Errors()
        {
            string errors = Path.Combine(Data, "errors.log");
            // An empty string means the server logged no errors.
            return File.Exists(errors) ? File.ReadAllText(errors) : "";
        }

        public void Dispose()
        {
            // The server is stopped and awaited before its data folder is deleted; the registry
            // and log are reset by the next constructor instead.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
