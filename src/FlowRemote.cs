/*
 * Runs as a Windows service that reads its settings from one registry key, probes the server to
 * choose a version 1 or version 2 client, and then polls that client on a timer. OnStart sets the
 * order of calls. InitializeClient builds and configures _client. Register runs only when the
 * registry does not mark the client as registered. LoadConfigFromServer follows, and only then
 * does the timer start calling Fetch. OnStart and the timer callbacks share the _client field and
 * the _fetchIsRunning flag.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System;
using NLog;
using Microsoft.Win32;

namespace FlowRemoteClient
{
    public class FlowRemote : ServiceBase
    {
        /// <summary>
        /// Every registry read and write in this class uses this key under the local machine hive;
        /// Register writes back to it so that later starts skip registration.
        /// </summary>
        private const string RegistryKeyName = @"HKEY_LOCAL_MACHINE\Software\More Software Solutions AS\FlowRemote";

        // This class represents the Remote Client server endpoint
        private IServiceClient _client;

        // Fetch()
        private bool _fetchIsRunning;
        /// <summary>
        /// Created last in OnStart, so it is still null if OnStart threw earlier; OnStop checks for
        /// that before disposing it.
        /// </summary>
        private Timer _workTimer;

        private System.Diagnostics.EventLog eventLog;

        // Logger
        readonly Logger _log = LogManager.GetCurrentClassLogger();

        private System.ComponentModel.IContainer components = null;

        public FlowRemote()
        {
            InitializeComponent();

            // The source is tied to the FlowRemote log once per machine, and later starts find it
            // and skip creation; the Source and Log set below must match that registration.
            if (!EventLog.SourceExists("FlowRemoteLog"))
            {
                EventLog.CreateEventSource("FlowRemoteLog", "FlowRemote");
            }

            eventLog.Source = "FlowRemoteLog";
            eventLog.Log = "FlowRemote";

            _log.Info("Starting service...");
        }

        protected override void OnStart(string[] args)
        {
            _log.Info("Service started");

            _log.Debug("Initializing client");
            // Create client
            InitializeClient();
            _log.Debug("After InitializeClient");

            // Registration process goes here if this is a fresh start
            if (!_client.Registered)
            {
                // A failed registration is only logged, so start-up still goes on to
                // LoadConfigFromServer and the timer.
                Register();
            }

            // Get stuff from server
            _client.LoadConfigFromServer();

            _log.Debug("Starting timer - client.SecondsBetweenEachFetch: " + _client.SecondsBetweenEachFetch);
            // A due time of 0 runs Fetch at once on a pool thread and then every period; with the
            // default of 30 seconds the period is 30 * 1000 = 30000 ms.
            _workTimer = new Timer(Fetch, null, 0, _client.SecondsBetweenEachFetch * 1000);

            _log.Debug("Timer started");

            base.OnStart(args);
        }

        protected override void OnStop()
        {
            if (_workTimer != null)
            {
                _workTimer.Dispose();
            }
            _log.Info("Service stopped");
        }

        private void InitializeClient()
        {
            // Registry.GetValue gives the default passed in when a value name is missing. ClientId
            // and SecondsBetweenEachFetch are cast straight to int, so they must be stored as
            // DWORD values.
            string licenseKey = (string)Registry.GetValue(RegistryKeyName, "LicenseKey", null);
            int clientId = (int)Registry.GetValue(RegistryKeyName, "ClientId", -1);
            string clientCode = (string)Registry.GetValue(RegistryKeyName, "ClientCode", null);
            string pgpKeyPair = (string)Registry.GetValue(RegistryKeyName, "PgpKeyPair", null);
            string rootDirectory = (string)Registry.GetValue(RegistryKeyName, "RootDirectory", null);
            string endPointUrl = (string)Registry.GetValue(RegistryKeyName, "EndPointUrl", null);
            string serverName = (string)Registry.GetValue(RegistryKeyName, "ServerName", null);
            // Registered and Debug are later compared with "true" exactly, so a stored "True" or
            // "1" counts as false.
            string registered = (string)Registry.GetValue(RegistryKeyName, "Registered", "false");
            string debug = (string)Registry.GetValue(RegistryKeyName, "Debug", "false");
            int secondsBetweenEachFetch = (int)Registry.GetValue(RegistryKeyName, "SecondsBetweenEachFetch", 30);
            string externalCommandAfterFetch = (string)Registry.GetValue(RegistryKeyName, "ExternalCommandAfterFetch", null);

            // The license key and client code show as asterisks when set and as empty when null,
            // and the PGP key pair is never logged.
            _log.Debug(string.Concat("Configuration:\r\n",
                "\tlicenseKey:                ", licenseKey == null ? null : "********", "\r\n",
                "\tclientId:                  ", clientId, "\r\n",
                "\tclientCode:                ", clientCode == null ? null : "********", "\r\n",
                "\trootDirectory:             ", rootDirectory, "\r\n",
                "\tserverName:                ", serverName, "\r\n",
                "\tendPointUrl:               ", endPointUrl, "\r\n",
                "\tregistered:                ", registered, "\r\n",
                "\tdebug:                     ", debug, "\r\n",
                "\tsecondsBetweenEachFetch:   ", secondsBetweenEachFetch, "\r\n",
                "\texternalCommandAfterFetch: ", externalCommandAfterFetch
            ));

            try
            {
                string serviceVersion;
                string endpointUrl1;
                string endpointUrl2;

                ServiceVersionDetector detector = new ServiceVersionDetector();

                if (String.IsNullOrWhiteSpace(endPointUrl))
                {
                    _log.Debug("Endpoint URL not defined, using default");
                    // With no URL configured, the version 2 address is probed first and the
                    // version 1 address is used unless the probe answers "2".
                    endpointUrl1 = "https://" + serverName + "/more/services/RemoteClient";
                    endpointUrl2 = "https://" + serverName + "/ComposeServices/FlowRemoteService.svc";
                    // The probe returns "1" when it fails or the reply has no version element, so
                    // an unreachable server also leads to the version 1 address.
                    serviceVersion = detector.GetServiceVersion(endpointUrl2);
                    endPointUrl = serviceVersion == "2" ? endpointUrl2 : endpointUrl1;
                }
                else
                {
                    _log.Debug("Running service detector using url: " + endPointUrl);
                    // With a configured URL the probe only picks the client type, and the URL is
                    // passed to that client unchanged.
                    serviceVersion = detector.GetServiceVersion(endPointUrl);
                }

                if (serviceVersion == "2")
                {
                    _log.Debug("Service version 2 detected");
                    _client = new ServiceClientV2(licenseKey, endPointUrl, eventLog);
                    _log.Debug("Service version 2 client instantiated");
                }
                else
                {
                    _log.Debug("Service version 1 detected");
                    _client = new ServiceClient(licenseKey, endPointUrl, eventLog);
                    _log.Debug("Service version 1 client instantiated");
                }

                if (pgpKeyPair != null)
                {
                    _client.SetPgpKeyPair(pgpKeyPair);
                    _log.Debug("client.PgpKeyPair set");
                    // Ensure Registered is not reset if we don't generate a new pgp key pair
                    _client.Registered = registered == "true";
                }
                else
                {
                    _client.Registered = registered == "true";
                }
                _log.Debug("client.Registered set to " + _client.Registered);

                // A registered client gets its stored id and code. An unregistered one gets the
                // license key as its client code, and its ClientId is not set here.
                if (_client.Registered)
                {
                    _client.ClientId = clientId;
                    _log.Debug("client.ClientId set to " + clientId);
                    _client.ClientCode = clientCode;
                    _log.Debug("client.ClientCode set to " + (clientCode == null ? null : "********"));
                }
                else
                {
                    _client.ClientCode = licenseKey;
                }

                _client.Debug = debug == "true";
                _log.Debug("client.Debug set to " + _client.Debug);

                if (rootDirectory != null)
                {
                    _client.RootDirectory = rootDirectory;
                    _log.Debug("client.RootDirectory set to " + rootDirectory);
                }

                // Zero or a negative value leaves the client's own SecondsBetweenEachFetch in
                // place, so the timer period is never taken from a non-positive registry value.
                if (secondsBetweenEachFetch > 0)
                {
                    _client.SecondsBetweenEachFetch = secondsBetweenEachFetch;
                    _log.Debug("client.SecondsBetweenEachFetch set to " + secondsBetweenEachFetch);
                }

                if (externalCommandAfterFetch != null)
                {
                    _client.ExternalCommandAfterFetch = externalCommandAfterFetch;
                    _log.Debug("client.ExternalCommandAfterFetch set to " + externalCommandAfterFetch);
                }

                _log.Debug("Client initialized");
            }
            catch (Exception e)
            {
                // A failure here is logged with its cause, which then stops OnStart.
                _log.Error(e, "Client initialization error");
                throw;
            }
        }

        private void Register()
        {
            // On success the stored Registered string is "true", which is the exact value
            // InitializeClient compares against. ClientId is passed as an int, so
            // Registry.SetValue stores it as a DWORD and the int cast on read works.
            bool registrationWasSuccessful = _client.Register();

            if (registrationWasSuccessful)
            {
                Registry.SetValue(RegistryKeyName, "Registered", "true");
                Registry.SetValue(RegistryKeyName, "ClientId", _client.ClientId);
                Registry.SetValue(RegistryKeyName, "ClientCode", _client.ClientCode);
                Registry.SetValue(RegistryKeyName, "PgpKeyPair", _client.PgpKeyPairText);
                _log.Debug("Client registration successful");
            }
            else
            {
                _log.Error("Client registration failed");
            }

        }

        private void Fetch(object state)
        {
            _log.Debug("Running Fetch()");

            // Timer callbacks can overlap when a fetch outlasts the period. A tick that finds a
            // fetch running returns at once, so a 90 second fetch on a 30 second timer skips the
            // two ticks that fall during it.
            if (_fetchIsRunning)
            {
                _log.Debug("Fetch() is already running, skipping this run");
                return;
            }

            _fetchIsRunning = true;

            try
            {
                // Client exceptions are logged and kept inside the callback, so the flag below is
                // reset and later ticks can fetch again.
                _client.Fetch();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            _log.Debug("Fetch() finished");
            _fetchIsRunning = false;
        }

        private void eventLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();

            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();

            // 
            // eventLog
            // 
            this.eventLog.EntryWritten += new EntryWrittenEventHandler(this.eventLog_EntryWritten);

            // 
            // FlowRemote
            // 
            this.ServiceName = "FlowRemote";

            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }
    }
}
