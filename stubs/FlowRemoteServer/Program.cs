// Stand-in for the vendor's FlowRemote server, which can't be had here; not the vendor's code.
// Written from what the client sends and reads, for runs and tests on this machine:
//   mono FlowRemoteServer.exe <port> <data folder>
// listens on http://127.0.0.1:<port>/ only and serves one registered client from the data folder:
//   client.properties   key=value lines clientId, clientCode, authUserName, authPassword,
//                       refreshInterval, defaultDirectory
//   client-public.asc   (optional) the client's armored public key: every file is then sent
//                       PGP-encrypted to it, named <file>.asc
//   outbox/<wizardId>/<resultsetId>/<exportconfigId>/<file>   files waiting for the client
// Committed result sets move to committed/, error reports are appended to errors.log.
// Registration is the server's licence check, so this stand-in always refuses it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace FlowRemoteServer
{
    static class Program
    {
        const string V1Path = "/more/services/RemoteClient";
        const string V2Path = "/ComposeServices/FlowRemoteService.svc";
        const string DownloadPath = "/download";
        const string V1Namespace = "http://www.vendor.example/remoteclient/";
        const string V2Namespace = "http://www.vendor.example/compose/services/FlowRemoteService";
        const string Soap11Namespace = "http://schemas.xmlsoap.org/soap/envelope/";
        const string ContractNamespace = "http://schemas.datacontract.org/2004/07/FlowRemoteClient.FlowRemoteService";
        const int InlineLimit = 64 * 1024;

        static string dataFolder;
        static string baseUrl;
        // Encrypted messages already sent, so that a file listed with its hash and downloaded later is
        // the same bytes: keyed by the file, its write time and that of the public key.
        static readonly Dictionary<string, byte[]> encryptedMessages = new Dictionary<string, byte[]>();

        class SoapFault : Exception
        {
            public SoapFault(string message) : base(message) { }
        }

        static void Main(string[] args)
        {
            baseUrl = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            dataFolder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("FlowRemote server stand-in listening on " + baseUrl + " with data folder " + dataFolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerContext context)
        {
            Dictionary<string, string> client = File.ReadAllLines(Path.Combine(dataFolder, "client.properties"))
                .Where(line => line.Contains("="))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());
            string path = context.Request.Url.AbsolutePath;

            if (context.Request.HttpMethod == "GET" && path == DownloadPath)
            {
                Download(context, client);
                return;
            }
            if (context.Request.HttpMethod != "POST" || (path != V1Path && path != V2Path))
            {
                context.Response.StatusCode = 404;
                return;
            }

            XmlDocument request = new XmlDocument();
            request.XmlResolver = null;
            request.Load(context.Request.InputStream);
            string envelopeNamespace = request.DocumentElement.NamespaceURI;
            // SOAP 1.1 travels as text/xml, SOAP 1.2 as application/soap+xml; a mismatch is refused.
            if (!context.Request.ContentType.StartsWith(envelopeNamespace == Soap11Namespace ? "text/xml" : "application/soap+xml"))
            {
                context.Response.StatusCode = 415;
                return;
            }
            XmlElement operation = request.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body")
                .ChildNodes.OfType<XmlElement>().First();
            Console.WriteLine((path == V1Path ? "v1 " : "v2 ") + operation.LocalName);

            string body;
            try
            {
                body = path == V1Path ? HandleV1(operation, client) : HandleV2(operation, client);
            }
            catch (SoapFault fault)
            {
                Console.WriteLine("fault: " + fault.Message);
                context.Response.StatusCode = 500;
                string reason = SecurityElement.Escape(fault.Message);
                body = envelopeNamespace == Soap11Namespace
                    ? "<s:Fault><faultcode>s:Client</faultcode><faultstring>" + reason + "</faultstring></s:Fault>"
                    : "<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang=\"en\">" + reason + "</s:Text></s:Reason></s:Fault>";
            }

            byte[] response = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"" + envelopeNamespace + "\"><s:Body>" + body + "</s:Body></s:Envelope>");
            context.Response.ContentType = envelopeNamespace == Soap11Namespace ? "text/xml; charset=utf-8" : "application/soap+xml; charset=utf-8";
            context.Response.OutputStream.Write(response, 0, response.Length);
        }

        // Version 1: the raw SOAP that ServiceClient sends through WSClient.
        static string HandleV1(XmlElement operation, Dictionary<string, string> client)
        {
            switch (operation.LocalName)
            {
                case "getFileDownloadUrl":
                    return Element("getFileDownloadUrlResponse", V1Namespace, Value("fileDownloadUrl", baseUrl.TrimEnd('/') + DownloadPath));
                case "GetConfig":
                    Check(Parameter(operation, "clientCode") == client["clientCode"], "Unknown client code");
                    return Element("GetConfigResponse", V1Namespace,
                        Value("authUserName", client["authUserName"])
                        + Value("authPassword", client["authPassword"])
                        + Value("clientId", client["clientId"])
                        + Value("refreshInterval", client["refreshInterval"])
                        + Value("endpointUrl", "")
                        + Value("defaultDirectory", client["defaultDirectory"]));
                case "register":
                    throw new SoapFault("Registration refused: the licence key is not valid");
            }

            Check(Parameter(operation, "authUserName") == client["authUserName"] && Parameter(operation, "authPassword") == client["authPassword"]
                && Parameter(operation, "clientId") == client["clientId"], "Wrong credentials");
            switch (operation.LocalName)
            {
                case "getResultsets":
                    StringBuilder files = new StringBuilder();
                    foreach (string[] file in WaitingFiles())
                    {
                        byte[] content = Content(file);
                        files.Append(Element("file", null,
                            Value("wizardId", file[0]) + Value("resultsetId", file[1]) + Value("exportconfigId", file[2])
                            + Value("fileName", SentName(file[3])) + Value("directory", "")
                            + Value("contentType", "application/octet-stream") + Value("encoding", "")
                            + Value("contentHash", Hash(content)) + Value("encryptionAlgorithm", Encrypted ? "PGP" : "")
                            + Value("encryptionKeyId", "")
                            + Value("contents", content.Length <= InlineLimit ? BitConverter.ToString(content).Replace("-", "") : "")));
                    }
                    return Element("getResultsetsResponse", V1Namespace, files.ToString());
                case "commit":
                    Commit(Parameter(operation, "resultsetKeys"));
                    return Element("commitResponse", V1Namespace, "");
                case "reportError":
                    ReportError(Parameter(operation, "wizardId"), Parameter(operation, "resultsetId"), Parameter(operation, "exportconfigId"),
                        Parameter(operation, "errorCode"), Parameter(operation, "errorMessage"));
                    return Element("reportErrorResponse", V1Namespace, "");
            }
            throw new SoapFault("Unknown operation " + operation.LocalName);
        }

        // Version 2: IFlowRemoteService in the SOAP 1.1 form of WCF's BasicHttpBinding.
        static string HandleV2(XmlElement operation, Dictionary<string, string> client)
        {
            string name = operation.LocalName;
            switch (name)
            {
                case "GetServiceVersion":
                    return Result(name, "2");
                case "GetFileDownloadUrl":
                    return Result(name, baseUrl.TrimEnd('/') + DownloadPath);
                case "Register":
                    throw new SoapFault("Registration refused: the licence key is not valid");
            }

            Check(Parameter(operation, "clientId") == client["clientId"] && Parameter(operation, "clientCode") == client["clientCode"], "Wrong credentials");
            switch (name)
            {
                case "GetConfiguration":
                    return Result(name, Value("a:DefaultDirectory", client["defaultDirectory"]) + Value("a:RefreshInterval", client["refreshInterval"]));
                case "GetResultSets":
                    StringBuilder resultSets = new StringBuilder();
                    foreach (string[] file in WaitingFiles())
                    {
                        resultSets.Append(Element("a:ResultSet", null,
                            Value("a:ContentHash", Hash(Content(file))) + Value("a:Directory", "")
                            + Value("a:EncryptionAlgorithm", Encrypted ? "PGP" : "") + Value("a:ExportConfigId", file[2])
                            + Value("a:FileName", SentName(file[3])) + Value("a:ResultSetId", file[1]) + Value("a:WizardId", file[0])));
                    }
                    return Result(name, resultSets.ToString());
                case "Commit":
                    Commit(Parameter(operation, "resultSetKeys"));
                    return Element(name + "Response", V2Namespace, "");
                case "ReportError":
                    ReportError(Parameter(operation, "wizardId"), Parameter(operation, "resultSetId"), Parameter(operation, "fileId"),
                        Parameter(operation, "errorCode"), Parameter(operation, "errorMessage"));
                    return Element(name + "Response", V2Namespace, "");
            }
            throw new SoapFault("Unknown operation " + name);
        }

        // GET of a file, with the query of either client version.
        static void Download(HttpListenerContext context, Dictionary<string, string> client)
        {
            var query = context.Request.QueryString;
            bool v1Credentials = query["authUserName"] == client["authUserName"] && query["authPassword"] == client["authPassword"];
            bool v2Credentials = query["clientId"] == client["clientId"] && query["clientCode"] == client["clientCode"];
            string resultsetId = query["resultsetId"] ?? query["resultSetId"];
            string[] file = WaitingFiles().FirstOrDefault(f => f[0] == query["wizardId"] && f[1] == resultsetId && f[2] == query["exportConfigId"]
                && SentName(f[3]) == query["fileName"]);
            if (!(v1Credentials || v2Credentials) || file == null)
            {
                context.Response.StatusCode = v1Credentials || v2Credentials ? 404 : 403;
                return;
            }
            byte[] content = Content(file);
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        // The waiting files as { wizardId, resultsetId, exportconfigId, file name }.
        static IEnumerable<string[]> WaitingFiles()
        {
            string outbox = Path.Combine(dataFolder, "outbox");
            if (!Directory.Exists(outbox))
            {
                return new string[0][];
            }
            return Directory.GetFiles(outbox, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(outbox.Length + 1).Split(Path.DirectorySeparatorChar))
                .Where(parts => parts.Length == 4)
                .OrderBy(parts => string.Join("/", parts), StringComparer.Ordinal);
        }

        static string PublicKeyFile
        {
            get { return Path.Combine(dataFolder, "client-public.asc"); }
        }

        static bool Encrypted
        {
            get { return File.Exists(PublicKeyFile); }
        }

        static string SentName(string fileName)
        {
            return Encrypted ? fileName + ".asc" : fileName;
        }

        // The bytes sent for a file: as stored, or encrypted to the client's public key.
        static byte[] Content(string[] file)
        {
            string path = Path.Combine(dataFolder, "outbox", file[0], file[1], file[2], file[3]);
            byte[] data = File.ReadAllBytes(path);
            if (!Encrypted)
            {
                return data;
            }
            string sentKey = path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + File.GetLastWriteTimeUtc(PublicKeyFile).Ticks;
            byte[] message;
            if (encryptedMessages.TryGetValue(sentKey, out message))
            {
                return message;
            }

            PgpPublicKey key;
            using (Stream keyIn = PgpUtilities.GetDecoderStream(File.OpenRead(PublicKeyFile)))
            {
                key = new PgpPublicKeyRingBundle(keyIn).GetKeyRings().SelectMany(ring => ring.GetPublicKeys()).First(k => k.IsEncryptionKey);
            }
            MemoryStream buffer = new MemoryStream();
            using (ArmoredOutputStream armored = new ArmoredOutputStream(buffer))
            {
                PgpEncryptedDataGenerator generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
                generator.AddMethod(key);
                using (Stream encrypted = generator.Open(armored, new byte[1 << 16]))
                using (Stream literal = new PgpLiteralDataGenerator().Open(encrypted, PgpLiteralData.Binary, file[3], data.Length, DateTime.UtcNow))
                {
                    literal.Write(data, 0, data.Length);
                }
            }
            encryptedMessages[sentKey] = buffer.ToArray();
            return encryptedMessages[sentKey];
        }

        static string Hash(byte[] content)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(content));
            }
        }

        // Moves the result sets named by "wizardId;resultsetId;exportconfigId" keys, space separated, to committed/.
        static void Commit(string resultsetKeys)
        {
            foreach (string resultsetKey in resultsetKeys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ids = resultsetKey.Split(';').Select(id => int.Parse(id).ToString()).ToArray();
                Check(ids.Length == 3, "Malformed result set key " + resultsetKey);
                string source = Path.Combine(dataFolder, "outbox", ids[0], ids[1], ids[2]);
                string target = Path.Combine(dataFolder, "committed", ids[0], ids[1], ids[2]);
                Check(Directory.Exists(source), "Unknown result set " + resultsetKey);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
                Directory.Move(source, target);
                Console.WriteLine("committed " + resultsetKey);
            }
        }

        static void ReportError(string wizardId, string resultsetId, string exportconfigId, string errorCode, string errorMessage)
        {
            string report = DateTime.Now.ToString("s") + " " + wizardId + ";" + resultsetId + ";" + exportconfigId + " error " + errorCode + ": " + errorMessage;
            File.AppendAllText(Path.Combine(dataFolder, "errors.log"), report + Environment.NewLine);
            Console.WriteLine("reported " + report);
        }

        static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new SoapFault(message);
            }
        }

        static string Parameter(XmlElement operation, string name)
        {
            XmlElement parameter = operation.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name);
            return parameter == null ? null : parameter.InnerText;
        }

        static string Result(string operation, string content)
        {
            return Element(operation + "Response", V2Namespace, "<" + operation + "Result xmlns:a=\"" + ContractNamespace
                + "\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">" + content + "</" + operation + "Result>");
        }

        static string Element(string name, string xmlns, string innerXml)
        {
            return "<" + name + (xmlns == null ? "" : " xmlns=\"" + xmlns + "\"") + ">" + innerXml + "</" + name + ">";
        }

        static string Value(string name, string text)
        {
            return Element(name, null, SecurityElement.Escape(text));
        }
    }
}
