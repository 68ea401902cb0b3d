/*
 * Talks to a SOAP web service to configure the client, register a PGP public key and fetch
 * resultset files, then writes them to local directories and reports back. LoadConfigFromServer
 * fills the credentials, client id, refresh interval and default directory held in fields, and
 * every later request reads them, so it must run before Register and Fetch. Fetch takes each
 * file's bytes either from hex text in the response or from an HTTP download, and StoreFile
 * decrypts or copies them to disk. ValidateFiles then re-reads the stored files, commits the
 * resultsets whose files all passed, and sends one error report per failed file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography;
using System.Xml;

using NLog;

using Org.BouncyCastle.Bcpg.OpenPgp;

namespace FlowRemoteClient
{
    public class ServiceClient : IServiceClient
    {
        /// <summary>
        /// NLog logger for this class; every debug line goes through LogDebugMessage so passwords
        /// are masked first.
        /// </summary>
        private readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so all instances share one passphrase; it is used to read a key pair from a
        /// string or a file and to write a new pair to text.
        /// </summary>
        private static char[] PGP_SECRET_KEY_PASSPHRASE = "PGP_PASSPHRASE_PLACEHOLDER".ToCharArray();

        /// <summary>
        /// Fallback destination from the server config, used by StoreFile and ValidateFiles when a
        /// file carries an empty directory; it stays null until LoadConfigFromServer sets it.
        /// </summary>
        protected string defaultDirectory;
        protected string licenseKey;
        /// <summary>
        /// Starts as the constructor argument and is replaced by LoadConfigFromServer only when the
        /// server returns a non-empty URL.
        /// </summary>
        protected string endpointUrl;
        /// <summary>
        /// Base URL for out-of-band downloads; null when the lookup failed, in which case Fetch
        /// asks again.
        /// </summary>
        protected string fileDownloadEndpointUrl;
        /// <summary>
        /// Both credentials come from GetConfig and go into every reportError, getResultsets and
        /// commit request, and into download query strings.
        /// </summary>
        private string authUserName;
        private string authPassword;
        /// <summary>
        /// Null until SetPgpKeyPair, PreparePgpKeyPair or LoadKeys sets it; Fetch decrypts only
        /// when it is present.
        /// </summary>
        protected PgpKeyPair pgpKeyPair;
        private EventLog eventLog;

        // Public: Readable/settable 
        public bool Debug { get; set; }
        /// <summary>
        /// Defaults to 360 in the constructor; LoadConfigFromServer overwrites it with the server's
        /// refresh interval.
        /// </summary>
        public int SecondsBetweenEachFetch { get; set; }
        public string RootDirectory { get; set; }
        public string ExternalCommandAfterFetch { get; set; }
        /// <summary>
        /// Set to true only by a successful Register; nothing shown resets it to false.
        /// </summary>
        public bool Registered { get; set; }
        public int ClientId { get; set; }
        /// <summary>
        /// Starts equal to the license key and is replaced by the code the server returns on
        /// registration; LoadKeys builds the key file name from it.
        /// </summary>
        public string ClientCode { get; set; }
        public string PgpKeyPairText { get; set; }
        public string PgpPublicKeyText { get; set; }

        /// <summary>
        /// Debug defaults to true here, so debug logging is on until a caller turns it off.
        /// </summary>
        public ServiceClient(string licenseKey, string endpointUrl, EventLog eventLog)
        {
            this.Registered = false;
            this.Debug = true;
            this.SecondsBetweenEachFetch = 360;
            this.eventLog = eventLog;

            this.licenseKey = licenseKey;
            // ClientCode must be set before GetFileDownloadUrl runs, because that request sends
            // it.
            this.ClientCode = licenseKey; // Alias

            this.endpointUrl = endpointUrl;
            // Performs a network request during construction; on any failure it leaves the field
            // null, and Fetch retries the lookup later.
            this.fileDownloadEndpointUrl = GetFileDownloadUrl();
        }

        /// <summary>
        /// Parses an armored key pair with the shared passphrase and keeps the original text; a
        /// pair set this way stops PreparePgpKeyPair from generating a new one.
        /// </summary>
        public void SetPgpKeyPair(string keyPair)
        {
            pgpKeyPair = EncryptionUtil.ReadPgpKeyPairFromString(keyPair, PGP_SECRET_KEY_PASSPHRASE);
            this.PgpKeyPairText = keyPair;
        }

        /// <summary>
        /// Posts GetConfig with the client code and copies the server's settings into fields. Only
        /// IOException is caught, so an XML or number parsing error, or a missing child element,
        /// propagates to the caller.
        /// </summary>
        public virtual void LoadConfigFromServer()
        {
            StringBuilder request = new StringBuilder();
            request.Append("<GetConfig xmlns=\"http://www.vendor.example/remoteclient/\">");
            request.Append("<clientCode>");
            request.Append(this.ClientCode);
            request.Append("</clientCode>");
            request.Append("</GetConfig>");

            LogDebugMessage("LoadConfigFromServer()", "GetConfig request: " + request.ToString());
            WSClient ws = new WSClient();
            try
            {
                string response = ws.DoSoapPost(endpointUrl, "GetConfig", request.ToString());
                LogDebugMessage("LoadConfigFromServer()", "GetConfig response: " + response);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                XmlNodeList getConfigResponse = doc.GetElementsByTagName("GetConfigResponse");
                // With no GetConfigResponse element nothing is changed and the earlier values stay
                // in place.
                if (getConfigResponse.Count > 0)
                {
                    XmlNode node = getConfigResponse[0];
                    this.authUserName = node["authUserName"].InnerText;
                    LogDebugMessage("LoadConfigFromServer()", "authUserName: " + this.authUserName);
                    this.authPassword = node["authPassword"].InnerText;
                    // The password value itself is never logged, only whether it is empty.
                    LogDebugMessage("LoadConfigFromServer()", "authPassword: " + (string.IsNullOrEmpty(this.authPassword) ? "(empty)" : "********"));
                    this.ClientId = int.Parse(node["clientId"].InnerText);
                    LogDebugMessage("LoadConfigFromServer()", "clientId: " + this.ClientId);
                    // The server value replaces the constructor's default of 360 seconds.
                    this.SecondsBetweenEachFetch = int.Parse(node["refreshInterval"].InnerText);
                    LogDebugMessage("LoadConfigFromServer()", "refreshInterval: " + this.SecondsBetweenEachFetch);
                    string url = node["endpointUrl"].InnerText;
                    // An empty endpointUrl element keeps the current endpoint, so a server can
                    // leave it blank.
                    if (url != null && url.Length > 0)
                    {
                        this.endpointUrl = url;
                        LogDebugMessage("LoadConfigFromServer()", "endpointUrl: " + this.endpointUrl);
                    }
                    this.defaultDirectory = node["defaultDirectory"].InnerText;
                    LogDebugMessage("LoadConfigFromServer()", "defaultDirectory: " + this.defaultDirectory);
                }
            }
            catch (IOException ex)
            {
                log.Error(ex.Message, ex);
            }
        }


        /// <summary>
        /// Gets the semi-static URL to use (path and domain) when downloading files
        /// </summary>
        /// <returns>The semi-static URL which is independent of separate download requests</returns>
        public virtual string GetFileDownloadUrl()
        {
            // Every exception is caught, so callers only see a null result; the first
            // fileDownloadUrl element found anywhere in the response wins.
            LogDebugMessage("GetFileDownloadUrl()", "Start");

            string result = null;

            StringBuilder request = new StringBuilder();
            request.Append("<getFileDownloadUrl xmlns=\"http://www.vendor.example/remoteclient/\">");
            request.Append("<clientCode>");
            request.Append(this.ClientCode);
            request.Append("</clientCode>");
            request.Append("</getFileDownloadUrl>");

            LogDebugMessage("getFileDownloadUrl()", request.ToString());

            string response = null;

            try
            {
                WSClient ws = new WSClient();
                // This request uses a full namespace URI as its SOAP action, while the other
                // requests pass short names.
                response = ws.DoSoapPost(endpointUrl, "http://www.vendor.example/remoteclient/getFileDownloadUrl", request.ToString());
                
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                XmlNodeList fileDownloadUrlNode = doc.GetElementsByTagName("fileDownloadUrl");
                if (fileDownloadUrlNode.Count > 0)
                {
                    result = fileDownloadUrlNode[0].InnerText;
                }

            }
            catch (System.Exception e)
            {
                log.Error(e, "");
            }

            LogDebugMessage("GetFileDownloadUrl()", "End");
            return result;
        }

        /// <summary>
        /// Sends one error report built from the given ids and message. Credentials and message are
        /// escaped as XML text, and the ids are integers written as they are. It returns true
        /// whatever happens, so callers cannot tell whether the server received the report.
        /// </summary>
        public virtual bool ReportError(int wizardId, int resultsetId, int exportconfigId, int errorCode, string errorMessage)
        {
            LogDebugMessage("ReportError()", "Start");

            StringBuilder request = new StringBuilder();
            request.Append("<reportError xmlns=\"http://www.vendor.example/remoteclient/\">");
            request.Append("<authUserName>" + SecurityElement.Escape(authUserName) + "</authUserName>");
            request.Append("<authPassword>" + SecurityElement.Escape(authPassword) + "</authPassword>");
            request.Append("<clientId>" + this.ClientId + "</clientId>");
            request.Append("<wizardId>" + wizardId + "</wizardId>");
            request.Append("<resultsetId>" + resultsetId + "</resultsetId>");
            request.Append("<exportconfigId>" + exportconfigId + "</exportconfigId>");
            request.Append("<errorCode>" + errorCode + "</errorCode>");
            request.Append("<errorMessage>" + SecurityElement.Escape(errorMessage) + "</errorMessage>");
            request.Append("</reportError>");
            LogDebugMessage("ReportError()", "Request: " + request.ToString());

            WSClient ws = new WSClient();
            try
            {
                // The response is only logged; its content is not checked.
                string response = ws.DoSoapPost(this.endpointUrl, "reportError", request.ToString());
                LogDebugMessage("ReportError()", "Response: " + response);


            }
            catch (IOException ex)
            {
                log.Error(ex.Message, ex);
            }

            LogDebugMessage("ReportError()", "End");
            return true;
        }


        /// <summary>
        /// Registers this client's PGP public key under the license key and adopts the client code
        /// the server returns. The key pair is prepared first and the method stops with false if
        /// that fails. A response without a newClientCode element leaves ClientCode and Registered
        /// unchanged.
        /// </summary>
        public virtual bool Register()
        {
            LogDebugMessage("register()", "Start");

            if (!this.PreparePgpKeyPair())
            {
                return false;
            }

            string publicKeyType = "PGP";

            StringBuilder request = new StringBuilder();
            request.Append("<register xmlns=\"http://www.vendor.example/remoteclient/\">");
            // The license key and public key text are appended without XML escaping, unlike the
            // credentials in other requests.
            request.Append("<clientCode>" + licenseKey + "</clientCode>");
            request.Append("<publicKey>" + this.PgpPublicKeyText + "</publicKey>");
            request.Append("<publicKeyType>" + publicKeyType + "</publicKeyType>");
            request.Append("</register>");

            LogDebugMessage("register()", request.ToString());

            string newClientCode = null;

            string response = null;

            try
            {
                WSClient ws = new WSClient();
                response = ws.DoSoapPost(endpointUrl, "register", request.ToString());

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                XmlNodeList newClientCodeNode = doc.GetElementsByTagName("newClientCode");
                if (newClientCodeNode.Count > 0)
                {
                    newClientCode = newClientCodeNode[0].InnerText;
                }

            }
            catch (System.Exception e)
            {
                log.Error(e.Message, e);
            }

            // Only a non-null code counts as success; an empty newClientCode element still yields
            // an empty string here and is accepted.
            if (newClientCode != null)
            {
                this.ClientCode = newClientCode;
                this.Registered = true;
            }
            else
            {
                log.Error("ERROR: Unable to retrieve new client code from server. Endpoint URL: " + endpointUrl);
            }

            LogDebugMessage("register()", "End");
            return this.Registered;
        }

        /// <summary>
        /// Creates the key pair unless one is set, and the public key text that registration sends
        /// </summary>
        protected bool PreparePgpKeyPair()
        {
            // An existing pair from SetPgpKeyPair or LoadKeys is kept as it is; a new one is
            // generated only when none is set.
            if (pgpKeyPair == null)
            {
                pgpKeyPair = EncryptionUtil.CreatePgpKeyPair();
                LogDebugMessage("register()", "Generated new key pair");

                // The identity embeds authUserName, so LoadConfigFromServer should have run first;
                // a null name concatenates as an empty string.
                string identity = "flowRemote <" + this.authUserName + ">";
                try
                {
                    this.PgpKeyPairText = EncryptionUtil.GetPgpKeyPairString(pgpKeyPair, identity, PGP_SECRET_KEY_PASSPHRASE);
                }
                catch (System.Exception e)
                {
                    log.Error("Error storing PGP key pair", e);
                    // Reports with all ids set to zero and error code -1, since no resultset is
                    // involved at registration time.
                    this.ReportError(0, 0, 0, -1, "[register()] Error storing PGP key pair: " + e.Message + "\n" + e.StackTrace);
                    return false;
                }
            }

            // Recomputed on every call from whichever pair is current, so Register always sends
            // the key that matches pgpKeyPair.
            this.PgpPublicKeyText = EncryptionUtil.GetPgpPublicKeyString(pgpKeyPair.PublicKey);
            return true;
        }


        /// <summary>
        /// Requests the list of pending files, stores each one and validates the batch. Missing
        /// state is recovered first: the download URL is looked up again if the constructor got
        /// none, and a key pair is read from disk if none is set. Without a key, files are stored
        /// as received and checked by hash instead of decrypted. Only IOException is caught around
        /// the batch, so other errors end the fetch before validation and commit.
        /// </summary>
        public virtual void Fetch()
        {
            LogDebugMessage("fetch()", "Start");
            log.Info("Fetching resultsets...");

            if (this.fileDownloadEndpointUrl == null)
            {
                this.fileDownloadEndpointUrl = this.GetFileDownloadUrl();
            }
            if (this.pgpKeyPair == null)
            {
                this.LoadKeys();
            }
            // A null key means StoreFile copies bytes unchanged and ValidateFiles performs the MD5
            // check.
            PgpPrivateKey pgpPrivateKey = null;
            if (this.pgpKeyPair != null)
            {
                pgpPrivateKey = this.pgpKeyPair.PrivateKey;
            }
            else
            {
                log.Warn("pgpKeyPair not loaded, cannot decrypt files on download");
            }

            StringBuilder request = new StringBuilder();
            request.Append("<getResultsets xmlns=\"http://www.vendor.example/remoteclient/\">");
            request.Append("<authUserName>");
            request.Append(SecurityElement.Escape(this.authUserName));
            request.Append("</authUserName>");
            request.Append("<authPassword>");
            request.Append(SecurityElement.Escape(this.authPassword));
            request.Append("</authPassword>");
            request.Append("<clientId>");
            request.Append(this.ClientId);
            request.Append("</clientId>");
            request.Append("</getResultsets>");

            LogDebugMessage("fetch()", "Endpoint: " + this.endpointUrl);
            LogDebugMessage("fetch()", "Request: " + request);

            try
            {
                int storedFilesCount = 0;

                WSClient ws = new WSClient();
                string response = ws.DoSoapPost(this.endpointUrl, "Fetch", request.ToString());

                List<ResultsetFile> storedFiles = new List<ResultsetFile>();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                // Each file element is handled in document order; the child elements below must
                // all be present, because a missing one gives a null node and an exception.
                XmlNodeList fileNodes = doc.GetElementsByTagName("file");
                foreach (XmlNode fileNode in fileNodes)
                {
                    int wizardId = int.Parse(fileNode["wizardId"].InnerText);
                    int resultsetId = int.Parse(fileNode["resultsetId"].InnerText);
                    int exportconfigId = int.Parse(fileNode["exportconfigId"].InnerText);
                    string fileName = fileNode["fileName"].InnerText;
                    string directory = fileNode["directory"].InnerText;
                    string contentType = fileNode["contentType"].InnerText;
                    string encoding = fileNode["encoding"].InnerText;
                    string contentHash = fileNode["contentHash"].InnerText;
                    string encryptionAlgorithm = fileNode["encryptionAlgorithm"].InnerText;
                    string encryptionKeyId = fileNode["encryptionKeyId"].InnerText;
                    string contentStr = fileNode["contents"].InnerText;
                    LogDebugMessage("fetch()", "contentStr: " + (contentStr != null ? contentStr.Length + "" : "null"));
                    Stream content;
                    // Inline contents take priority; only an empty contents element leads to the
                    // separate HTTP download.
                    if (contentStr != null && contentStr.Length > 0)
                    {
                        content = this.DecodeHexBinary(contentStr);
                    }
                    else
                    {
                        // The download URL carries credentials and ids as query parameters, for
                        // example
                        // ?authUserName=u&authPassword=p&wizardId=3&resultsetId=17&exportConfigId=2&fileName=a.csv,
                        // with the text values URL-encoded.
                        StringBuilder fileDownloadUrl = new StringBuilder();
                        fileDownloadUrl.Append(this.fileDownloadEndpointUrl);
                        fileDownloadUrl.Append("?");
                        fileDownloadUrl.Append("authUserName=");
                        fileDownloadUrl.Append(WebUtility.UrlEncode(this.authUserName));
                        fileDownloadUrl.Append("&authPassword=");
                        fileDownloadUrl.Append(WebUtility.UrlEncode(this.authPassword));
                        fileDownloadUrl.Append("&wizardId=");
                        fileDownloadUrl.Append(wizardId);
                        fileDownloadUrl.Append("&resultsetId=");
                        fileDownloadUrl.Append(resultsetId);
                        fileDownloadUrl.Append("&exportConfigId=");
                        fileDownloadUrl.Append(exportconfigId);
                        fileDownloadUrl.Append("&fileName=");
                        fileDownloadUrl.Append(WebUtility.UrlEncode(fileName));

                        LogDebugMessage("fetch()", "Downloading file: " + fileDownloadUrl.ToString());
                        HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(fileDownloadUrl.ToString());
                        HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                        Stream responseStream = httpWebResponse.GetResponseStream();
                        // The response is written to a temporary file first, so the content stream
                        // can be reopened and read after the HTTP response is closed.
                        String contentFileName = Path.GetTempFileName();
                        using (httpWebResponse)
                        using (Stream file = File.OpenWrite(contentFileName))
                        {
                            responseStream.CopyTo(file);
                        }
                        // The temporary file is deleted when the content is closed after storing
                        content = new FileStream(contentFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                    }

                    // Every file is added to storedFiles before StoreFile runs, so a file that
                    // fails to store is still validated and reported.
                    if (fileName != null)
                    {
                        ResultsetFile file = new ResultsetFile();
                        file.WizardId = wizardId;
                        file.ResultsetId = resultsetId;
                        file.ExportconfigId = exportconfigId;
                        file.FileName = fileName;
                        file.Directory = directory;
                        file.EncryptionAlgorithm = encryptionAlgorithm;
                        file.ContentHash = contentHash;
                        

                        // Add the file to list to be validated after all have been copied to local storage
                        storedFiles.Add(file);

                        bool stored = this.StoreFile(pgpPrivateKey, encryptionAlgorithm, wizardId, resultsetId, exportconfigId, directory, fileName, content);
                        if (stored)
                        {
                            storedFilesCount++;
                        }
                        else
                        {
                            // The ERROR marker makes ValidateFiles treat the file as failed even
                            // when no hash check is done, which keeps the whole resultset out of
                            // the commit.
                            file.ContentHash = "ERROR"; // This is reported to the server in to the Commit message: Indicates not to commit resultset
                        }
                        LogDebugMessage("fetch()", (stored ? "Stored successfully" : "Store failed"));
                    }
                    else
                    {
                        LogDebugMessage("fetch()", "No file, skipping element");
                    }
                    // Disposing the download stream deletes its temporary file through
                    // DeleteOnClose; for inline content it releases the memory stream.
                    content.Dispose();
                }

                // When decryption is possible the stored plaintext would not match the server
                // hash, so the MD5 check runs only for unencrypted storage.
                bool hashCheck = pgpPrivateKey == null; // No hash check if encrypted content 

                this.ValidateFiles(storedFiles, hashCheck);

                // Runs after validation and commit, once per fetch, even if no files were
                // returned.
                this.RunExternalCommandAfterFetch();
            }
            catch (IOException ex)
            {
                log.Error(ex.Message, ex);
            }

            LogDebugMessage("fetch()", "End");
        }

        /// <summary>
        /// Launches the configured command through cmd.exe with start, so cmd returns without
        /// waiting for the command to finish. Standard output is read to the end before WaitForExit
        /// so that a full output buffer cannot block the child process.
        /// </summary>
        protected void RunExternalCommandAfterFetch()
        {
            if (this.ExternalCommandAfterFetch != null)
            {
                Process externalCommand = new Process();
                externalCommand.StartInfo.FileName = "cmd.exe";
                externalCommand.StartInfo.Arguments = "/c start " + this.ExternalCommandAfterFetch;
                externalCommand.StartInfo.UseShellExecute = false;
                externalCommand.StartInfo.RedirectStandardOutput = true;
                externalCommand.Start();
                externalCommand.StandardOutput.ReadToEnd();
                externalCommand.WaitForExit();
            }
        }


        /// <summary>
        /// Writes one fetched file into its destination directory, decrypting it when an algorithm
        /// is named and a key is available. Returns true on success. An IOException, including a
        /// rejected file name, is logged and reported to the server with error code -1, and the
        /// method returns false.
        /// </summary>
        protected bool StoreFile(PgpPrivateKey pgpPrivateKey, string encryptionAlgorithm, int wizardId, int resultsetId, int exportconfigId, string dirName, string fileName, Stream content)
        {
            LogDebugMessage("storeFile()", "Start");
            LogDebugMessage("storeFile()", "dirName: " + dirName);

            // If the exportconfig specifies a destination directory, it overrides the 
            // default directory read from configuration file
            string pathName = null;
            // A non-empty per-file directory overrides the configured default; dirName must not be
            // null here, and an empty one with a null defaultDirectory fails at EndsWith.
            if (dirName.Length > 0)
            {
                pathName = dirName;
            }
            else
            {
                pathName = this.defaultDirectory;
            }

            LogDebugMessage("storeFile()", "pathName: " + pathName);
            LogDebugMessage("storeFile()", "fileName: " + fileName);
            LogDebugMessage("storeFile()", "pgpPrivateKey: " + pgpPrivateKey);
            LogDebugMessage("storeFile()", "content: " + content);

            // Ensures a trailing separator so the file name can be appended directly, for example
            // C:\drop becomes C:\drop\.
            if (!pathName.EndsWith("/") && !pathName.EndsWith("\\"))
            {
                pathName += "\\";
            }

            try
            {
                // Runs before the directory is created, so a rejected name leaves nothing behind
                // on disk.
                if (!IsInsideDirectory(pathName, fileName))
                {
                    throw new IOException("File name resolves outside the destination directory: " + fileName);
                }

                if (!Directory.Exists(pathName))
                {
                    Directory.CreateDirectory(pathName);
                }

                // A null algorithm is treated as empty, which selects the plain copy below.
                if (encryptionAlgorithm == null) 
                    encryptionAlgorithm = "";

                // Both conditions are needed: an encrypted file without a key is written out still
                // encrypted, and a key alone does not trigger decryption.
                if ((encryptionAlgorithm.Length > 0) && (pgpPrivateKey != null))
                {
                    // DecryptPgpFile writes the output itself; this method only logs and forwards
                    // its result.
                    bool decryptSuccess = EncryptionUtil.DecryptPgpFile(content, pgpPrivateKey, pathName, fileName);

                    if (decryptSuccess)
                    {
                        log.Info("Decrypted file: " + pathName + fileName);
                        LogDebugMessage("storeFile()", "End");
                        return true;
                    }
                    else
                    {
                        log.Error("Decrypting failed for file " + pathName + fileName);
                        LogDebugMessage("storeFile()", "End");
                        return false;
                    }
                }
                else
                {
                    
                    pathName += fileName;
                    if (File.Exists(pathName))
                    {
                        log.Warn("Replacing existing file: " + pathName);
                    }
                    else
                    {
                        log.Info("Creating file: " + pathName);
                    }
                    // Rewinds seekable content before copying; the memory stream and the temporary
                    // file stream both start at position zero anyway.
                    if (content.CanSeek)
                    {
                        content.Seek(0, SeekOrigin.Begin);
                    }
                    // FileMode.Create truncates an existing file, which is why the replacement is
                    // logged as a warning first.
                    using (FileStream output = new FileStream(pathName, FileMode.Create))
                    {
                        content.CopyTo(output);
                        output.Flush();
                    }

                    LogDebugMessage("storeFile()", "End");
                    return true;
                }
            }
            catch (IOException ex)
            {
                log.Error(ex);
                this.ReportError(wizardId, resultsetId, exportconfigId, -1, ex.Message);
                LogDebugMessage("storeFile()", "End");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when directory plus fileName resolves to a path strictly below the
        /// directory. Example: directory C:\drop\ with fileName ..\x.txt resolves to C:\x.txt,
        /// which lacks the C:\drop\ prefix, so the result is false. An empty fileName resolves to
        /// the directory itself and fails the length test. A rooted fileName makes Path.Combine
        /// ignore the directory, so it fails the prefix test.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string fileName)
        {
            string basePath = Path.GetFullPath(directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops a sibling such as C:\drop2 from passing as a prefix
                // match of C:\drop.
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(directory, fileName));
            // The comparison ignores case, matching Windows path handling.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
        }

        /// <summary>
        /// Groups failed files by resultset key, creating the list the first time a key is seen.
        /// </summary>
        private void AddFailedFile(Dictionary<string, List<ResultsetFile>> failedFiles, string resultsetKey, ResultsetFile resultsetFile)
        {
            List<ResultsetFile> failedFilesList;
            if (failedFiles.ContainsKey(resultsetKey))
            {
                failedFilesList = failedFiles[resultsetKey];
            }
            else
            {
                failedFilesList = new List<ResultsetFile>();
                failedFiles.Add(resultsetKey, failedFilesList);
            }

            failedFilesList.Add(resultsetFile);
        }


        /// <summary>
        /// Carries a stored file's ids, target location and expected hash from Fetch to
        /// ValidateFiles; ContentStream is set only during validation and is valid only while the
        /// file is open there.
        /// </summary>
        protected class ResultsetFile
        {
            public int WizardId { get; set; }
            public int ResultsetId { get; set; }
            public int ExportconfigId { get; set; }
            public string FileName { get; set; }
            public string Directory { get; set; }
            public string ContentType { get; set; }
            public string Encoding { get; set; }
            public string ContentHash { get; set; }
            public byte[] Contents { get; set; }
            public Stream ContentStream { get; set; }
            public string EncryptionAlgorithm { get; set; }
            public string EncryptionKeyId { get; set; }
        }

        /// <summary>
        /// Checks every stored file on disk and decides, per resultset, whether to commit. A
        /// resultset key joins wizard, resultset and export config ids, and one failed file makes
        /// its whole key fail. All passing keys go in a single commit call, and afterwards each
        /// failed file gets its own error report. An empty list sends neither.
        /// </summary>
        protected void ValidateFiles(List<ResultsetFile> files, bool hashCheck)
        {
            Dictionary<string, List<ResultsetFile>> failedFiles = new Dictionary<string, List<ResultsetFile>>();

            foreach (ResultsetFile file in files)
            {
                int wizardId = file.WizardId;
                int resultsetId = file.ResultsetId;
                int exportconfigId = file.ExportconfigId;
                string directory = file.Directory.Trim();
                string fileName = file.FileName;
                // With a key pair loaded, a name ending in .asc is expected on disk without that
                // suffix, for example report.csv.asc becomes report.csv; this depends on the
                // pgpKeyPair field, not on the file's encryption algorithm.
                if (pgpKeyPair != null && fileName.EndsWith(".asc"))
                {
                    fileName = fileName.Substring(0, fileName.Length - 4);
                }

                // For example wizard 3, resultset 17 and export config 2 give the key 3;17;2.
                string resultsetKey = "" + wizardId + ";" + resultsetId + ";" + exportconfigId;

                // Construct full file name
                string pathName = null;
                // Rebuilds the same path rule as StoreFile, but with the directory trimmed first.
                if (directory.Length > 0)
                {
                    pathName = directory;
                }
                else
                {
                    pathName = this.defaultDirectory;
                }
                if (!pathName.EndsWith("/") && !pathName.EndsWith("\\"))
                {
                    pathName += "\\";
                }
                pathName += fileName;

                LogDebugMessage("validateFiles()", "[DEBUG] Validating: " + pathName);
                LogDebugMessage("validateFiles()", "[DEBUG] resultsetKey: " + resultsetKey);

                // Check that file exists, if not --> failed
                if (File.Exists(pathName))
                {
                    // The stream is disposed at the end of this block, so the ContentStream stored
                    // on the file does not remain usable afterwards.
                    using (Stream fileStream = File.OpenRead(pathName))
                    {
                        try
                        {
                            file.ContentStream = fileStream;

                            if (hashCheck)
                            {
                                // Hash check
                                MD5 md5 = MD5.Create();
                                // The Base64 MD5 of the stored bytes must equal the server's
                                // contentHash text exactly. A file marked ERROR in Fetch also
                                // fails here, because a Base64 MD5 string is 24 characters long.
                                string checksum = Convert.ToBase64String(md5.ComputeHash(file.ContentStream));
                                this.log.Info("Checking hash for " + pathName
                                + " - wizardid=" + wizardId 
                                + ", resultsetid=" + resultsetId 
                                + ", exportconfigId=" + exportconfigId + ": " + checksum);

                                // Without the hash check, only the ERROR marker from Fetch can
                                // fail a file that exists.
                                if (!checksum.Equals(file.ContentHash))
                                {
                                    // Hash mismatch, add file to failed files list
                                    this.AddFailedFile(failedFiles, resultsetKey, file);
                                    this.log.Info("Hash check failed - resultsetKey=" + resultsetKey + ", file.getContentHash(): " + file.ContentHash);
                                }
                                else
                                {
                                    // Hash ok
                                    this.log.Info("Hash check ok");
                                }
                            }
                            else if ("ERROR".Equals(file.ContentHash))
                            {
                                this.AddFailedFile(failedFiles, resultsetKey, file);
                                this.log.Info("File validation failed - resultsetKey=" + resultsetKey);
                            }
                        }
                        catch (IOException ex)
                        {
                            this.AddFailedFile(failedFiles, resultsetKey, file);
                            this.log.Info("Failure: IOException: " + file.FileName + " - resultsetKey=" + resultsetKey + " " + ex.Message);
                        }

                    }
                }
                else
                {
                    this.AddFailedFile(failedFiles, resultsetKey, file);
                    this.log.Info("Failure: file not found: " + file.FileName + " - resultsetKey=" + resultsetKey);
                }
            }

            
            // Build list of resultset keys to commit
            Dictionary<string, string> commitfiles = new Dictionary<string, string>();
            // A key is committed once even when several files share it, and only if none of its
            // files failed; for example files under 3;17;2 and 3;18;2 with only the latter failing
            // commit 3;17;2 alone.
            foreach (ResultsetFile file in files)
            {
                int wizardId = file.WizardId;
                int resultsetId = file.ResultsetId;
                int exportconfigId = file.ExportconfigId;
                string resultsetKey = "" + wizardId + ";" + resultsetId + ";" + exportconfigId;
                if (!failedFiles.ContainsKey(resultsetKey))
                {
                    if (!commitfiles.ContainsKey(resultsetKey))
                    {
                        commitfiles.Add(resultsetKey, "");
                        this.log.Info("Committing resultsetKey: " + resultsetKey + " (not found in failedFiles)");
                    }
                }
                else
                {
                    this.log.Info("NOT committing resultsetKey: " + resultsetKey + " (found in failedFiles)");
                }
            }

            if (commitfiles.Count > 0)
            {
                // Keys are joined with single spaces, for example 3;17;2 3;19;2.
                StringBuilder resultsetKeys = new StringBuilder();
                foreach (var resultsetKey in commitfiles.Keys)
                {
                    if (resultsetKeys.Length > 0)
                        resultsetKeys.Append(" ");
                    resultsetKeys.Append(resultsetKey);
                }
                this.Commit(this.authUserName, this.authPassword, this.ClientId, resultsetKeys.ToString());
            }

            // Error reports are sent after the commit, one per failed file, so a resultset with
            // two bad files produces two reports.
            foreach (List<ResultsetFile> resultsetFiles in failedFiles.Values)
            {
                foreach (ResultsetFile file in resultsetFiles)
                {
                    ReportError(file.WizardId, file.ResultsetId, file.ExportconfigId, -1, "File validation failed for " + file.FileName);
                }
            }
        }

        /// <summary>
        /// Acknowledge that the client has stored the files to the drop directory locally (validation of hashes has been done)
        /// </summary>
        protected virtual void Commit(string authUserName, string authPassword, int clientId, string resultsetKeys)
        {
            // Sends the space-separated resultset keys with the credentials; the response is
            // ignored and only IOException is caught.
            LogDebugMessage("commit()", "Start");


            StringBuilder request = new StringBuilder();
            request.Append("<commit xmlns=\"http://www.vendor.example/remoteclient/\">");
            request.Append("<authUserName>" + SecurityElement.Escape(authUserName) + "</authUserName>");
            request.Append("<authPassword>" + SecurityElement.Escape(authPassword) + "</authPassword>");
            request.Append("<clientId>" + clientId + "</clientId>");
            request.Append("<resultsetKeys>" + resultsetKeys + "</resultsetKeys>");
            request.Append("</commit>");

            LogDebugMessage("commit()", "Endpoint: " + this.endpointUrl);
            LogDebugMessage("commit()", "Request: " + request.ToString());

            try
            {
                WSClient ws = new WSClient();
                ws.DoSoapPost(this.endpointUrl, "Commit", request.ToString());

            }
            catch (IOException ex)
            {
                log.Error(ex.Message, ex);
            }

            LogDebugMessage("commit()", "End");
        }

        /// <summary>
        /// Turns hex text into bytes two characters at a time, high digit first, accepting either
        /// letter case. Example: 4F gives 4 * 16 + 15 = 79. An odd length or a non-hex character
        /// throws a general Exception, which Fetch's IOException handler does not catch. The
        /// returned stream is rewound to position zero.
        /// </summary>
        private Stream DecodeHexBinary(String source)
        {
            MemoryStream stream = new MemoryStream();
            CharEnumerator chenum = source.GetEnumerator();
            while (chenum.MoveNext())
            {
                char c1 = chenum.Current;
                // The second MoveNext both detects an odd length and advances to the low digit
                // read below.
                if (chenum.MoveNext())
                {
                    byte b = 0;
                    if ((c1 >= '0') && (c1 <= '9'))
                    {
                        // Each high-digit product is at most 15 * 16 = 240 and the low digit adds
                        // at most 15, so a byte never overflows.
                        b += (byte)((c1 - '0') * 16);
                    }
                    else if ((c1 >= 'a') && (c1 <= 'f'))
                    {
                        b += (byte)((c1 - 'a' + 10) * 16);
                    }
                    else if ((c1 >= 'A') && (c1 <= 'F'))
                    {
                        b += (byte)((c1 - 'A' + 10) * 16);
                    }
                    else
                    {
                        throw new Exception("Illegal characters in hex string: " + c1);
                    }

                    char c2 = chenum.Current;

                    if ((c2 >= '0') && (c2 <= '9'))
                    {
                        b += (byte)(c2 - '0');
                    }
                    else if ((c2 >= 'a') && (c2 <= 'f'))
                    {
                        b += (byte)(c2 - 'a' + 10);
                    }
                    else if ((c2 >= 'A') && (c2 <= 'F'))
                    {
                        b += (byte)(c2 - 'A' + 10);
                    }
                    else
                    {
                        throw new Exception("Illegal charater in hex string: " + c2);
                    }

                    stream.WriteByte(b);
                }
                else
                {
                    throw new Exception("Size of source string is not even");
                }
            }
            // Rewinding lets StoreFile and the PGP decryption read from the first byte.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// Reads the key pair from a file named after the client code in the current working
        /// directory, for example ABC-private.key for client code ABC, leaving pgpKeyPair null when
        /// none is found.
        /// </summary>
        private void LoadKeys()
        {
            string privKeyFile = this.ClientCode + "-private.key";
            LogDebugMessage("loadKeys()", "Loading private key from file: " + privKeyFile);
            // Called from Fetch only while pgpKeyPair is null, so a pair set in memory is never
            // replaced from disk.
            this.pgpKeyPair = EncryptionUtil.ReadPgpKeyPairFromFile(privKeyFile, PGP_SECRET_KEY_PASSPHRASE);
            if (this.pgpKeyPair != null)
            {
                LogDebugMessage("loadKeys()", "Found key pair");
            }
            else
            {
                LogDebugMessage("loadKeys()", "Key pair not found");
            }
        }

        protected void LogDebugMessage(string location, string message)
        {
            // The regex masks both XML and query-string forms: <authPassword>abc</authPassword>
            // becomes <authPassword>********</authPassword>, and &authPassword=abc&wizardId=3
            // becomes &authPassword=********&wizardId=3, because the group that did not match is
            // replaced by an empty string.
            if (this.Debug)
            {
                // The authentication password is masked where a request, a response or a download URL carries it
                log.Debug("[" + location + "] " + Regex.Replace(message, "(<(?:\\w+:)?authPassword>)[^<]*|(authPassword=)[^&]*", "$1$2********"));
            }
        }
    }
}
