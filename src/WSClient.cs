/*
 * Wraps XML bodies supplied by the caller in a SOAP 1.2 envelope, posts them to an endpoint and
 * returns the raw response text, or null when no response can be read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using NLog;

namespace FlowRemoteClient
{
    internal class WSClient
    {
        readonly Logger log = LogManager.GetCurrentClassLogger();

        // Method for building the SOAP message
        private string BuildSoapEnvelope(string body)
        {
            var soapEnvelope = new StringBuilder();
            soapEnvelope.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            soapEnvelope.Append("<soapenv:Body>");
            // The body is inserted as given, so callers must pass well-formed XML with their
            // values already escaped.
            soapEnvelope.Append(body);
            soapEnvelope.Append("</soapenv:Body></soapenv:Envelope>");
            return soapEnvelope.ToString();
        }

        // Method to POST data over SOAP to an endpoint
        public string DoSoapPost(string endpointUrl, string action, string body)
        {
            var request = (HttpWebRequest) WebRequest.Create(endpointUrl);
            request.Headers.Add("SOAPAction", "\"" + action + "\"");
            // The action is sent twice, as a SOAPAction header and as the action parameter of the
            // SOAP 1.2 content type.
            request.ContentType = "application/soap+xml;charset=\"utf-8\";action=\"" + action + "\"";
            request.Accept = "text/xml";
            request.Method = "POST";

            string soapEnvelope = BuildSoapEnvelope(body);

            using (Stream reqstr = request.GetRequestStream())
            using (var writer = new StreamWriter(reqstr))
            {
                writer.Write(soapEnvelope);
            }

            try
            {
                // GetResponse also throws on error HTTP statuses, so a fault reply is logged and
                // the caller gets null. Failures while the request is being written come before
                // the try and propagate instead.
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            return null;
        }
    }
}
