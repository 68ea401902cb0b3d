/*
 * Talks to a version 2 server through a WCF channel for IFlowRemoteService and supplies the server
 * calls that the base ServiceClient leaves to it. Register sends the public key text and keeps the
 * returned ClientId and ClientCode. Every later call (configuration, result set listing, error
 * reports, commit and the download query) passes those two as credentials. Fetch lists the result
 * sets, downloads each by HTTP GET from the download URL, passes the bytes to the base StoreFile,
 * then runs ValidateFiles and the after-fetch command in that order. The channel field and the
 * inherited fields are the state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;

using NLog;

using Org.BouncyCastle.Bcpg.OpenPgp;

using FlowRemoteClient.FlowRemoteService;

namespace FlowRemoteClient
{
    /// <summary>
    /// The client of a version 2 server, through IFlowRemoteService over WCF. Storing, decrypting,
    /// checking, committing and the command after fetch are ServiceClient's.
    /// </summary>
    public class ServiceClientV2 : ServiceClient
    {
        private readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until Service is first read, then replaced whenever its state is Faulted.
        /// </summary>
        private IFlowRemoteService service;

        public ServiceClientV2(string licenseKey, string endpointUrl, EventLog eventLog)
            : base(licenseKey, endpointUrl, eventLog)
        {
        }

        // Made on first use, since the base constructor already asks for the download URL; made
        // again after a communication failure has faulted it.
        private IFlowRemoteService Service
        {
            get
            {
                if (service == null || ((ICommunicationObject)service).State == CommunicationState.Faulted)
                {
                    BasicHttpBinding binding = new BasicHttpBinding(endpointUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                        ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                    service = new ChannelFactory<IFlowRemoteService>(binding, new EndpointAddress(endpointUrl)).CreateChannel();
                }
                return service;
            }
        }

        public override void LoadConfigFromServer()
        {
            // Needs ClientId and ClientCode to be set already. Exceptions from the call are not
            // caught here and reach the caller.
            ClientConfiguration configuration = Service.GetConfiguration(this.ClientId, this.ClientCode);
            // The server's RefreshInterval is used as the number of seconds between fetches.
            this.SecondsBetweenEachFetch = configuration.RefreshInterval;
            LogDebugMessage("LoadConfigFromServer()", "refreshInterval: " + this.SecondsBetweenEachFetch);
            this.defaultDirectory = configuration.DefaultDirectory;
            LogDebugMessage("LoadConfigFromServer()", "defaultDirectory: " + this.defaultDirectory);
        }

        public override string GetFileDownloadUrl()
        {
            // Every exception is logged and turned into null. Fetch asks again on its next run
            // while its stored URL is still null.
            try
            {
                return Service.GetFileDownloadUrl();
            }
            catch (Exception e)
            {
                log.Error(e, "");
                return null;
            }
        }

        public override bool ReportError(int wizardId, int resultsetId, int exportconfigId, int errorCode, string errorMessage)
        {
            LogDebugMessage("ReportError()", "Error " + errorCode + ": " + errorMessage);
            // Only CommunicationException gives false. Other exceptions, such as a WCF
            // TimeoutException, propagate to the caller.
            try
            {
                Service.ReportError(this.ClientId, this.ClientCode, wizardId, resultsetId, exportconfigId, errorCode, errorMessage);
                return true;
            }
            catch (CommunicationException ex)
            {
                log.Error(ex.Message, ex);
                return false;
            }
        }

        public override bool Register()
        {
            LogDebugMessage("register()", "Start");

            // Without a key pair the server is never called and false is returned.
            if (!this.PreparePgpKeyPair())
            {
                return false;
            }

            try
            {
                ClientInfo clientInfo = Service.Register(this.licenseKey, this.PgpPublicKeyText, "PGP");
                this.ClientId = clientInfo.ClientId;
                this.ClientCode = clientInfo.ClientCode;
                // Set only after the server accepts. A refused call leaves Registered as it was,
                // so the returned value can still be true from an earlier registration.
                this.Registered = true;
            }
            catch (Exception e)
            {
                log.Error(e, "ERROR: Registration refused. Endpoint URL: " + endpointUrl);
            }

            LogDebugMessage("register()", "End");
            return this.Registered;
        }

        public override void Fetch()
        {
            LogDebugMessage("fetch()", "Start");
            log.Info("Fetching resultsets...");

            if (this.fileDownloadEndpointUrl == null)
            {
                this.fileDownloadEndpointUrl = this.GetFileDownloadUrl();
            }

            PgpPrivateKey pgpPrivateKey = null;
            // Without a loaded key pair, StoreFile receives a null private key.
            if (this.pgpKeyPair != null)
            {
                pgpPrivateKey = this.pgpKeyPair.PrivateKey;
            }
            else
            {
                log.Warn("pgpKeyPair not loaded, cannot decrypt files on download");
            }

            List<ResultsetFile> storedFiles = new List<ResultsetFile>();
            // A failure of the listing call is not caught, so it ends Fetch before validation and
            // the after-fetch command.
            foreach (ResultSet resultSet in Service.GetResultSets(this.ClientId, this.ClientCode))
            {
                ResultsetFile file = new ResultsetFile();
                file.WizardId = resultSet.WizardId;
                file.ResultsetId = resultSet.ResultSetId;
                file.ExportconfigId = resultSet.ExportConfigId;
                file.FileName = resultSet.FileName;
                // A null directory from the server is stored as the empty string.
                file.Directory = resultSet.Directory ?? "";
                file.EncryptionAlgorithm = resultSet.EncryptionAlgorithm;
                file.ContentHash = resultSet.ContentHash;
                storedFiles.Add(file);

                // Only the client code and file name are URL-encoded, since the ids are integers.
                // For example, "a b.csv" is sent as "a+b.csv".
                string fileDownloadUrl = this.fileDownloadEndpointUrl
                    + "?clientId=" + this.ClientId
                    + "&clientCode=" + WebUtility.UrlEncode(this.ClientCode)
                    + "&wizardId=" + file.WizardId
                    + "&resultSetId=" + file.ResultsetId
                    + "&exportConfigId=" + file.ExportconfigId
                    + "&fileName=" + WebUtility.UrlEncode(file.FileName);
                LogDebugMessage("fetch()", "Downloading file: " + file.FileName);

                bool stored;
                // Each file is read whole into memory. A WebException from the download is not
                // caught and ends the fetch.
                using (WebClient webClient = new WebClient())
                using (Stream content = new MemoryStream(webClient.DownloadData(fileDownloadUrl)))
                {
                    stored = this.StoreFile(pgpPrivateKey, file.EncryptionAlgorithm, file.WizardId, file.ResultsetId, file.ExportconfigId, file.Directory, file.FileName, content);
                }
                if (!stored)
                {
                    file.ContentHash = "ERROR"; // Indicates not to commit the result set
                }
                LogDebugMessage("fetch()", (stored ? "Stored successfully" : "Store failed"));
            }

            // Depends only on whether a key is loaded. With a key, every file skips the hash
            // check, including files the server sent unencrypted.
            bool hashCheck = pgpPrivateKey == null; // No hash check if encrypted content
            this.ValidateFiles(storedFiles, hashCheck);

            // Runs after validation whether or not every file was stored.
            this.RunExternalCommandAfterFetch();

            LogDebugMessage("fetch()", "End");
        }

        protected override void Commit(string authUserName, string authPassword, int clientId, string resultsetKeys)
        {
            LogDebugMessage("commit()", "resultSetKeys: " + resultsetKeys);
            // Only a CommunicationException is caught, and it is only logged, so the caller is not
            // told that the commit failed.
            try
            {
                Service.Commit(clientId, this.ClientCode, resultsetKeys);
            }
            catch (CommunicationException ex)
            {
                log.Error(ex.Message, ex);
            }
        }
    }
}
