/*
 * Calls a web service method over HTTP POST form data, HTTP GET query strings or SOAP, and returns
 * the response as XML text. On the SOAP path the target namespace is read from the service's WSDL
 * once per URL and cached, Hashtable parameters are serialized into an envelope, and the first
 * result element's text is parsed again as XML. Every request uses the default credentials and a
 * 6-second timeout.
 */
using CLDBCommon;
using ESBase;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection.Metadata;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EsWeb.Utility
{
    public class WSHelper
    {
        /// <summary>
        /// Service URL to target namespace, shared by all callers and accessed only under a lock.
        /// </summary>
        static Dictionary<string, string> _xmlNamespaces = new Dictionary<string, string>();

        // Returns Namespace for web-service
        private static string GetNamespace(String URL)
        {
            WebRequest webreq;
            StreamReader streamRead;
            string xmlString;
            System.Xml.XmlDocument dom = new System.Xml.XmlDocument();
            // Fetches the service description by appending "?WSDL" to the endpoint.
            webreq = WebRequest.Create(URL + "?WSDL");
            webreq.Credentials = CredentialCache.DefaultCredentials;
            webreq.Timeout = 6000;
            streamRead = new StreamReader
            (webreq.GetResponse().GetResponseStream(), Encoding.UTF8);
            xmlString = streamRead.ReadToEnd();
            streamRead.Close();
            dom.LoadXml(xmlString);
            // Takes the first targetNamespace attribute anywhere in the WSDL; if there is none,
            // SelectSingleNode returns null and reading Value throws.
            return dom.SelectSingleNode("//@targetNamespace").Value;
        }

        // Invokes SOAP web-service with provided name
        private static XmlDocument QuerySoapWebService(string URL, string MethodName,
            Hashtable Pars, string XmlNs)
        {
            // Caches the namespace for this URL, overwriting any earlier value, so later calls
            // skip the WSDL request.
            lock (_xmlNamespaces) { _xmlNamespaces[URL] = XmlNs; }
            HttpWebRequest webReq;
            XmlDocument doc = new XmlDocument();
            XmlDocument res = new XmlDocument();
            webReq = WebRequest.Create(URL) as HttpWebRequest;
            webReq.Method = "POST";
            webReq.ContentType = "text/xml;charset=utf-8";
            // SOAPAction is the namespace and method joined by a single slash in double quotes.
            // "urn:calc" and "Add" give "urn:calc/Add" with the quotes included.
            webReq.Headers.Add("SOAPAction", "\"" + XmlNs + (XmlNs.EndsWith("/") ? "" : "/") + MethodName + "\"");
            webReq.Credentials = CredentialCache.DefaultCredentials;
            webReq.Timeout = 6000;
            byte[] data = EncodePrasToSoap(Pars, XmlNs, MethodName);
            // The body must be written before GetResponse sends the request.
            WriteRequestData(webReq, data);
            try
            {
                doc = ReadXmlResponse(webReq.GetResponse());
            }
            catch(Exception e)
            {
                var msg = e.Message;
            }
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            // Takes the text of the first child of the response wrapper, such as AddResult inside
            // AddResponse; escaped XML in that text becomes markup again here.
            string rtn = doc.SelectSingleNode("//soap:Body/*/*", nsMgr).InnerText;
            // Wrapping in a root element lets plain text or several top-level elements parse as
            // one document.
            res.LoadXml("<root>" + rtn + "</root>");
            AddDelaration(res);
            return res;
        }

        private static XmlDocument QuerySoapWebService(string URL, string MethodName, Hashtable Pars)
        {
            string ns;
            bool found;
            // Two threads may both miss and fetch the WSDL; both then store the same namespace.
            lock (_xmlNamespaces) { found = _xmlNamespaces.TryGetValue(URL, out ns); }
            if (found)
            {
                return QuerySoapWebService(URL, MethodName, Pars, ns);
            }
            else
            {
                return QuerySoapWebService(URL, MethodName, Pars, GetNamespace(URL));
            }
        }

        private static string ObjectToSoapXml(object o)
        {
            // The serialized root element is dropped and only its content is kept; for example,
            // the int 5 serializes to <int>5</int> and yields "5", and a string's special
            // characters stay escaped.
            XmlSerializer mySerializer = new XmlSerializer(o.GetType());
            MemoryStream ms = new MemoryStream();
            mySerializer.Serialize(ms, o);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(ms.ToArray()));
            if (doc.DocumentElement != null)
            {
                return doc.DocumentElement.InnerXml;
            }
            else
            {
                return o.ToString();
            }
        }

        private static void AddDelaration(XmlDocument doc)
        {
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
            // Places the declaration before the root element, which must already exist.
            doc.InsertBefore(decl, doc.DocumentElement);
        }
        // Encodes parameters for SOAP Protocol
        private static byte[] EncodePrasToSoap(Hashtable Pars, string XmlNs, string MethodName)
        {
            XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml("<soap:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'></soap:Envelope>");
            AddDelaration(doc);
            System.Xml.XmlElement soapBody = doc.CreateElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
            // The element is created without a namespace, and the literal xmlns attribute makes
            // the method and its parameter children fall in XmlNs in the serialized text.
            System.Xml.XmlElement soapMethod = doc.CreateElement(MethodName);
            soapMethod.SetAttribute("xmlns", XmlNs);
            // Every key must be a string, otherwise the foreach cast throws InvalidCastException.
            foreach (string k in Pars.Keys)
            {
                System.Xml.XmlElement soapPar = doc.CreateElement(k);
                soapPar.InnerXml = ObjectToSoapXml(Pars[k]);
                soapMethod.AppendChild(soapPar);
            }
            soapBody.AppendChild(soapMethod);
            doc.DocumentElement.AppendChild(soapBody);
            return System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
        }
        private static string ParsToString(Hashtable pars)
        {
            StringBuilder sb = new StringBuilder();
            // URL-encodes each pair and joins them with '&' in Hashtable order; for example, {a:
            // 1, b: "x y"} gives "a=1&b=x+y". A null value throws on ToString.
            foreach (object k in pars.Keys)
            {
                if (sb.Length > 0)
                {
                    sb.Append("&");
                }
                sb.Append(System.Web.HttpUtility.UrlEncode(k.ToString()) + "=" +
                    System.Web.HttpUtility.UrlEncode(pars[k].ToString()));
            }
            return sb.ToString();
        }
        // Invokes method, that uses HTTP-GET Protocol
        private static XmlDocument QueryGetWebService(string URL, string MethodName, Hashtable Pars)
        {
            WebRequest webReq;
            // Calls URL/MethodName with the parameters as a query string.
            webReq = WebRequest.Create(URL + "/" + MethodName + "?" + ParsToString(Pars));
            webReq.Method = "GET";
            webReq.ContentType = "application/x-ww-form-urlencoded";
            webReq.Credentials = CredentialCache.DefaultCredentials;
            webReq.Timeout = 6000;
            return ReadXmlResponse(webReq.GetResponse());
        }

        // Writes byte array into http-request
        public static void WriteRequestData(HttpWebRequest request, byte[] data)
        {
            // ContentLength has to be set before the request stream is opened.
            request.ContentLength = data.Length;
            System.IO.Stream requestStream = request.GetRequestStream();
            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
        }
        private static XmlDocument ReadXmlResponse(WebResponse response)
        {
            // Decodes the response as UTF-8 and parses it whole; a body that is not XML throws
            // XmlException.
            StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            var ret = sr.ReadToEnd();
            sr.Close();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ret);
            return doc;
        }
        // Invokes method, that uses HTTP-POST Protocol
        public static XmlDocument QueryPostWebService(string URL, string MethodName, Hashtable Pars)
        {
            HttpWebRequest webReq;
            webReq = WebRequest.Create(URL + "/" + MethodName) as HttpWebRequest;
            webReq.Method = "POST";
            webReq.ContentType = "application/x-www-form-urlencoded";
            webReq.Credentials = CredentialCache.DefaultCredentials;
            webReq.Timeout = 6000;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(ParsToString(Pars));
            WriteRequestData(webReq, data);
            return ReadXmlResponse(webReq.GetResponse());
        }

        // Invokes specified method of specified web-service
        public static string InvokeWebServices(string url, string methodName, string protocols, Hashtable param)
        {
            XmlDocument doc = new XmlDocument();
            // Protocol names are matched case-insensitively. An unknown name leaves the empty
            // document, whose OuterXml is an empty string.
            if (protocols.ToLower() == "post") // POST Protocol
            {
                doc = QueryPostWebService(url, methodName, param);
            }
            else if (protocols.ToLower() == "get") // GET Protocol
            {
                doc = QueryGetWebService(url, methodName, param);
            }
            else if (protocols.ToLower() == "soap") // SOAP Protocol
            {
                doc = QuerySoapWebService(url, methodName, param);
            }
            return doc.OuterXml;
        }
    }
}
