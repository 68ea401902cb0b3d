/*
 * Asks an endpoint for its service version with a hand-built SOAP 1.1 request, and returns "1"
 * whenever no version can be read from the reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using NLog;

namespace FlowRemoteClient
{
    public class ServiceVersionDetector
    {
        readonly Logger _log = LogManager.GetCurrentClassLogger();

        public string GetServiceVersion(string endpointUrl)
        {
            var uri = new Uri(endpointUrl);
            var xml = new StringBuilder();
            xml.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>");
            xml.Append("<GetServiceVersion xmlns=\"http://www.vendor.example/compose/services/FlowRemoteService\"/>");
            xml.Append("</s:Body></s:Envelope>");

            var request = (HttpWebRequest) WebRequest.Create(endpointUrl);
            request.Headers.Add("SOAPAction", "\"http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetServiceVersion\"");
            request.ContentType = "text/xml; charset=\"utf-8\"";
            // Taking Host from the URL's authority keeps a non-default port, for example
            // server:8443.
            request.Host = uri.Authority;

            request.Method = "POST";

            // The request is written outside the try, so a connection failure at this step reaches
            // the caller instead of producing "1".
            using (var reqstr = request.GetRequestStream())
            using (var writer = new StreamWriter(reqstr))
            {
                writer.Write(xml.ToString());
            }

            try
            {
                string responseString;
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    responseString = reader.ReadToEnd();
                }

                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(responseString);
                // Elements are matched by their full name, so a prefixed GetServiceVersionResult
                // element is not found and "1" is returned; only the first match is read.
                var nodelist = doc.GetElementsByTagName("GetServiceVersionResult");
                if (nodelist.Count > 0)
                {
                    string version = nodelist[0].InnerText;
                    _log.Debug("Version detected: " + version);
                    return version;
                }
            }
            catch (Exception e)
            {
                _log.Debug("Probing for version 2 failed, assuming version 1", e);
            }
            return "1";
        }
    }
}
