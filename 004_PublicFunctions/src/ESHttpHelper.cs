/*
 * Provides static helpers for calling SOAP web services described by WSDL, sending plain HTTP
 * requests, uploading one file as multipart form data and downloading a file to disk. For SOAP,
 * WebServiceRequest.Call reads the service's WSDL and GetParams finds the operation's SOAP
 * version, action and header, body and result field names. CreateSoapXml then fills the header and
 * body fields in turn from one positional argument array, MakeSoapRequest posts the envelope, and
 * GetSoapResponse pulls out the first result field. Each public request method sets the
 * process-wide ServicePointManager certificate callback, so those settings also apply to every
 * other request in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.Schema;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Security;

public static class ESHttpHelper
{
    /// <summary>
    /// Builds a SOAP call from nothing but the service URL and an operation name. It reads the WSDL
    /// at run time instead of using a generated proxy class.
    /// </summary>
    public class WebServiceRequest
    {
        /// <summary>
        /// Holds what GetParams learns about one operation, which CreateSoapXml and GetSoapResponse
        /// then use. Headers, Bodys and Result map each field name to its schema type name. Only
        /// the names and their order are used to build and read messages.
        /// </summary>
        public class SoapParams
        {
            public bool IsSoap12 { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            public Dictionary<string, string> Bodys { get; set; }
            public Dictionary<string, string> Result { get; set; }
            public string SoapAction { get; set; }
            public string Namespace { get; set; }
            public string HeaderName { get; set; }
            public string BodyName { get; set; }
            public string ResultName { get; set; }
        }

        /// <summary>
        /// Result of GetTypeByName: the wrapper element name plus its child field names mapped to
        /// type names.
        /// </summary>
        public class SoapType
        {
            public string Name { get; set; }
            public Dictionary<string, string> Params { get; set; }
        }

        /// <summary>
        /// Finds the message named name and takes the element of its first part. It then scans
        /// every schema for either an element with an inline complex type or a named complex type
        /// whose qualified name matches that element in namespace ns, and collects that type's
        /// sequence children. It returns at the first match. If the message exists but no schema
        /// item matches, Name is set and Params stays null. If the message does not exist, both
        /// stay null.
        /// </summary>
        private static SoapType GetTypeByName(ServiceDescription sd, string name, string ns)
        {
            var tp = new SoapType();
            var dic = new Dictionary<string, string>();
            foreach (Message m in sd.Messages)
            {
                if (m.Name == name)
                {
                    // Only the first part of the message is considered; later parts are ignored.
                    var elName = m.Parts[0].Element.Name;
                    tp.Name = elName;
                    foreach (System.Xml.Schema.XmlSchema s in sd.Types.Schemas)
                    {
                        foreach (XmlSchemaObject el in s.Items)
                        {
                            if (el is XmlSchemaElement)
                            {
                                // An element counts only when both its local name and its
                                // namespace match. Elements that refer to a named type rather than
                                // declaring one inline are skipped by the SchemaType check below.
                                if (((System.Xml.Schema.XmlSchemaElement)el).QualifiedName.Name != elName ||
                                    ((System.Xml.Schema.XmlSchemaElement)el).QualifiedName.Namespace != ns) continue;
                                if (((System.Xml.Schema.XmlSchemaElement)el).SchemaType == null) continue;
                            }
                            else if (el is XmlSchemaComplexType)
                            {
                                if (((System.Xml.Schema.XmlSchemaComplexType)el).QualifiedName.Name != elName ||
                                    ((System.Xml.Schema.XmlSchemaComplexType)el).QualifiedName.Namespace != ns) continue;
                            }
                            else continue;

                            // Reduces either matching kind to the complex type that holds the
                            // field sequence: the inline type for an element, or the type itself
                            // for a named complex type.
                            var type = ((el as XmlSchemaElement) != null ? ((el as XmlSchemaElement).SchemaType as System.Xml.Schema.XmlSchemaComplexType) :
                                ((el as XmlSchemaComplexType) != null ? el as System.Xml.Schema.XmlSchemaComplexType : null));
                            // A complex type with no particle yields an empty field map, not null.
                            if (type.Particle != null)
                            foreach (System.Xml.Schema.XmlSchemaElement ele in ((type.Particle as System.Xml.Schema.XmlSchemaSequence).Items))
                            {
                                // Dictionary.Add throws ArgumentException if the sequence repeats
                                // a field name.
                                dic.Add(ele.Name, ele.SchemaTypeName.Name);
                            }

                            tp.Params = dic;
                            return tp;
                        }
                    }
                }
            }

            return tp;
        }

        /// <summary>
        /// Walks every service port, finds its binding and then the operation binding named method.
        /// From that binding it takes the SOAP version, the SOAPAction and any header message. It
        /// then takes the body and result messages from the port type operation with the same name.
        /// Returns the first complete match, or null when no binding defines the method.
        /// </summary>
        private static SoapParams GetParams(ServiceDescription sd, string method)
        {
            var soap = new SoapParams();
            // Every generated element, and the XPath used to read the response, lives in the WSDL
            // target namespace.
            soap.Namespace = sd.TargetNamespace;
            foreach (Service s in sd.Services)
            {
                foreach (Port p in s.Ports)
                {
                    foreach (Binding b in sd.Bindings)
                    {
                        if (b.Name == p.Binding.Name)
                        {
                            soap.IsSoap12 = false;
                            // SOAP 1.2 is detected only when the binding has exactly one extension
                            // and its runtime type is exactly Soap12Binding; any other shape is
                            // treated as SOAP 1.1.
                            if (b.Extensions.Count == 1 && b.Extensions[0].GetType() == typeof(Soap12Binding))
                                soap.IsSoap12 = true;
                            foreach (OperationBinding o in b.Operations)
                            {
                                if (o.Name == method)
                                {
                                    if (o.Extensions.Count == 1 && o.Extensions[0] is SoapOperationBinding)
                                        soap.SoapAction = ((SoapOperationBinding)o.Extensions[0]).SoapAction;
                                    foreach (var item in o.Input.Extensions)
                                    {
                                        // If the input declares several SOAP headers, the last one
                                        // processed overwrites the earlier ones, so only one
                                        // header element is sent.
                                        if (item is SoapHeaderBinding)
                                        {
                                            var tp = GetTypeByName(sd, ((SoapHeaderBinding)item).Message.Name, ((SoapHeaderBinding)item).Message.Namespace);
                                            soap.Headers = tp.Params;
                                            soap.HeaderName = tp.Name;
                                        }
                                    }

                                    foreach (PortType pt in sd.PortTypes)
                                    {
                                        if (pt.Name == b.Type.Name)
                                        {
                                            foreach (Operation op in pt.Operations)
                                            {
                                                if (op.Name == method)
                                                {
                                                    // Header messages are looked up in the namespace the
                                                    // header binding names, but input and output
                                                    // messages always use the WSDL target namespace.
                                                    var tp = GetTypeByName(sd, ((OperationMessage)op.Messages.Input).Message.Name, sd.TargetNamespace);
                                                    soap.Bodys = tp.Params;
                                                    soap.BodyName = tp.Name;
                                                    tp = GetTypeByName(sd, ((OperationMessage)op.Messages.Output).Message.Name, sd.TargetNamespace);
                                                    soap.Result = tp.Params;
                                                    soap.ResultName = tp.Name;
                                                    return soap;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reached when no port's binding contains an operation named method; Call then returns
            // an empty string.
            return null;
        }

        /// <summary>
        /// Builds a SOAP envelope with the prefix soap or soap12 and adds Header and Body sections
        /// only when they have fields. A section is omitted entirely when its field map is null or
        /// empty.
        /// </summary>
        private static string CreateSoapXml(string url, string method, SoapParams soap, object[] ps)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            var mgr = new XmlNamespaceManager(doc.NameTable);
            var prefix = soap.IsSoap12 ? "soap12" : "soap";
            mgr.AddNamespace(prefix, soap.IsSoap12 ? "http://www.w3.org/2003/05/soap-envelope" : "http://schemas.xmlsoap.org/soap/envelope/");
            var req = doc.CreateElement(prefix, "Envelope", mgr.LookupNamespace(prefix));
            req.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            req.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            doc.AppendChild(req);
            // index is shared by the header and body loops, so ps is consumed positionally: header
            // fields first, then body fields. For example, with header fields a and b, body field
            // x and ps = [1, 2, 3], the result is a=1, b=2, x=3. With ps = [1], a=1 and both b and
            // x are empty.
            int index = 0;
            if (soap.Headers != null && soap.Headers.Count > 0)
            {
                var chNode = req.AppendChild(doc.CreateElement(prefix, "Header", mgr.LookupNamespace(prefix)));
                // The wrapper element is created without a prefix in soap.Namespace, so it
                // declares that namespace as the default. The field elements created below inherit
                // it.
                var headerNode = chNode.AppendChild(doc.CreateElement(soap.HeaderName, soap.Namespace));
                foreach (var h in soap.Headers.Keys)
                {
                    // Missing arguments become an empty string. Each value is written through
                    // ToString, so a null entry inside ps would throw.
                    var value = (ps != null && ps.Length > index ? ps[index] : "");
                    headerNode.AppendChild(doc.CreateElement(h, soap.Namespace)).InnerText = value.ToString();
                    index++;
                }
            }

            if (soap.Bodys != null && soap.Bodys.Count > 0)
            {
                var chNode = req.AppendChild(doc.CreateElement(prefix, "Body", mgr.LookupNamespace(prefix)));
                var chNode2 = chNode.AppendChild(doc.CreateElement(soap.BodyName, soap.Namespace));
                foreach (var h in soap.Bodys.Keys)
                {
                    var value = (ps != null && ps.Length > index ? ps[index] : "");
                    chNode2.AppendChild(doc.CreateElement(h, soap.Namespace)).InnerText = value.ToString();
                    index++;
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Selects Body/ResultName/firstField using the envelope prefix and the target namespace
        /// bound to d. It returns that element's content with its own start and end tags removed.
        /// Returns an empty string when the path matches nothing, for example on a SOAP fault.
        /// </summary>
        private static string GetSoapResponse(string xml, SoapParams soap)
        {
            var prefix = soap.IsSoap12 ? "soap12" : "soap";
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var mgr = new XmlNamespaceManager(doc.NameTable);
            mgr.AddNamespace(prefix, soap.IsSoap12 ? "http://www.w3.org/2003/05/soap-envelope" : "http://schemas.xmlsoap.org/soap/envelope/");
            mgr.AddNamespace("d", soap.Namespace);
            // Only the first entry of the Result map is read, so results that hold several fields
            // return just the first one.
            var xp = string.Format("//{0}:Body/d:{1}/d:{2}", prefix, soap.ResultName, soap.Result.FirstOrDefault().Key);
            var chNode = (XmlElement)doc.SelectSingleNode(xp, mgr);
            if (chNode != null)
                return Regex.Replace(chNode.OuterXml, string.Format("<(/)?{0}[^>]*?>", chNode.Name), "");
            return "";
        }

        /// <summary>
        /// Posts the envelope as text/xml in UTF-8 and blocks on the result. The HTTP status is not
        /// checked, so an error reply is passed straight to GetSoapResponse. A reply body that is
        /// not XML makes LoadXml throw.
        /// </summary>
        private static string MakeSoapRequest(string url, string method, SoapParams soap, object[] ps)
        {
            var content = new StringContent(CreateSoapXml(url, method, soap, ps));
            content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            var client = new System.Net.Http.HttpClient();
            client.BaseAddress = new Uri(url);
            // The SOAPAction header is sent only for SOAP 1.1. For SOAP 1.2 no action is sent and
            // the content type stays text/xml.
            if (!soap.IsSoap12)
                client.DefaultRequestHeaders.Add("SOAPAction", soap.SoapAction);
            System.Net.Http.HttpResponseMessage response = client.PostAsync(url, content).Result;
            return GetSoapResponse(response.Content.ReadAsStringAsync().Result, soap);
        }

        /// <summary>
        /// Entry point for SOAP calls. ps holds header values followed by body values, in schema
        /// field order.
        /// </summary>
        public static string Call(string url, string method, object[] ps)
        {
            // Accepts a server certificate only when there are no SSL policy errors. The callback
            // is process-wide and replaces any callback set elsewhere.
            ServicePointManager.ServerCertificateValidationCallback = (object s, X509Certificate cer, X509Chain chain, SslPolicyErrors sslErrs) => sslErrs == SslPolicyErrors.None;
            var client = new System.Net.WebClient();
            client.Headers.Add("Content-Type", "text/xml");
            // Appends ?wsdl directly, so url must not already contain a query string.
            var sd = ServiceDescription.Read(client.OpenRead(url + "?wsdl"));
            var soap = GetParams(sd, method);
            if (soap != null)
                return MakeSoapRequest(url, method, soap, ps);
            return "";
        }
    }

    /// <summary>
    /// Sends a synchronous HTTP request and returns the response body decoded as UTF-8. The type
    /// parameter is case-insensitive: GET sends no body and any other verb sends body as UTF-8.
    /// Non-success status codes surface as WebException from GetResponse.
    /// </summary>
    public static string Call(string url, string queryParam, string body, Dictionary<string, string> headers, string type = "post", bool keepAlive = true)
    {
        HttpWebRequest webRequest = null;
        HttpWebResponse webResponse = null;
        try
        {
            if (!string.IsNullOrEmpty(queryParam))
            url += (!url.Contains("?") ? "?" : "&") + queryParam;

            // These ServicePointManager settings are global: they affect every connection opened
            // afterwards in the process, not just this request.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((a, b, chain, sslErrs) => sslErrs == SslPolicyErrors.None);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            ServicePointManager.DefaultConnectionLimit = 512;
            Encoding encoding = Encoding.UTF8;
            webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Accept = "text/html,application/json,application/xhtml+xml,*/*";

            // The default content type is form-urlencoded for GET and JSON for everything else. A
            // Content-Type entry in headers overrides either one.
            if (type.ToUpper() == "GET")
                webRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            else
                webRequest.ContentType = "application/json";
            webRequest.Method = type.ToUpper().ToString();
            // 600000 ms is a ten-minute timeout.
            webRequest.Timeout = 600000;
            webRequest.KeepAlive = keepAlive;

            if (headers != null && headers.Count > 0)
            {
                foreach (var key in headers.Keys)
                {
                    // Content-Type (also written contenttype) and Host are matched
                    // case-insensitively and must go through their properties. Other restricted
                    // headers, such as Accept or Connection, make Headers.Add throw
                    // ArgumentException.
                    if (key.ToLower() == "contenttype" || key.ToLower() == "content-type")
                        webRequest.ContentType = headers[key];
                    else if (key.ToLower() == "host")
                        webRequest.Host = headers[key];
                    else
                        webRequest.Headers.Add(key, headers[key]);
                }
            }

            if (type.ToUpper() != "GET")
            {
                // body must not be null for non-GET verbs, because Encoding.GetBytes throws on
                // null.
                byte[] buf = encoding.GetBytes(body);
                // ContentLength has to be set before GetRequestStream is called; it cannot be
                // changed once writing has started.
                webRequest.ContentLength = buf.Length;
                webRequest.GetRequestStream().Write(buf, 0, buf.Length);
            }

            webResponse = (HttpWebResponse)webRequest.GetResponse();

            String sResult;
            // The response is always decoded as UTF-8, whatever charset the server declares.
            using (StreamReader sr = new StreamReader(webResponse.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                sResult = sr.ReadToEnd();
            }

            return sResult;
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            // Cleanup runs on both success and failure. Errors raised while closing or aborting
            // are swallowed so they cannot replace the original exception.
            try
            {
                if (webResponse != null) webResponse.Close();
                if (webRequest != null) webRequest.Abort();
                webResponse = null;
                webRequest = null;
            }
            catch { }
        }

    }

    /// <summary>
    /// 上传文件
    /// </summary>
    /// <param name="url">接口地址</param>
    /// <param name="filePath">本地文件路径</param>
    /// <param name="fileFieldName">服务端接收文件的字段名</param>
    /// <param name="headers">请求头（如Token、cookie）</param>
    /// <param name="additionalParams">随文件一起提交的表单参数</param>
    /// <returns></returns>
    public static string UploadFile(
            string url,
            string filePath,
            string fileFieldName = "file",
            Dictionary<string, string> headers = null,
            Dictionary<string, string> additionalParams = null)
    {
        HttpWebRequest webRequest = null;
        try
        {
            // 自动支持 HTTP/HTTPS
            ServicePointManager.ServerCertificateValidationCallback = (a, b, chain, sslErrs) => sslErrs == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            ServicePointManager.DefaultConnectionLimit = 512;

            // The file is checked before any request is opened, so a missing file never starts a
            // connection.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("文件不存在", filePath);

            // 构建唯一边界字符串（无空格/特殊字符）
            string boundary = "----WebKitFormBoundary" + DateTime.Now.Ticks.ToString("x");

            // 创建请求对象
            webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            // The boundary is "----WebKitFormBoundary" followed by the current tick count in hex,
            // and it must match the one written between the body parts below.
            webRequest.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
            webRequest.Timeout = 600000;
            webRequest.KeepAlive = true;

            // 添加自定义 Headers（如 Authorization: Bearer token）
            if (headers != null)
            {
                foreach (var kvp in headers)
                {
                    // Authorization and all other keys end up assigned the same way, through the
                    // indexer, which replaces any existing value. Restricted headers still throw
                    // here.
                    if (kvp.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        webRequest.Headers["Authorization"] = kvp.Value;
                    }
                    else
                    {
                        webRequest.Headers[kvp.Key] = kvp.Value;
                    }
                }
            }

            // 写入请求体
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                Encoding encoding = Encoding.UTF8;

                // === 1. 写入普通表单参数 ===
                if (additionalParams != null)
                {
                    // Each extra form field becomes its own part, written before the file. Keys
                    // and values are inserted unescaped, so a quote or CRLF in them would change
                    // the multipart structure.
                    foreach (var param in additionalParams)
                    {
                        string paramHeader = string.Format(
                            "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                            boundary, param.Key, param.Value);
                        byte[] paramBytes = encoding.GetBytes(paramHeader);
                        requestStream.Write(paramBytes, 0, paramBytes.Length);
                    }
                }

                // === 2. 写入文件 ===
                string fileName = Path.GetFileName(filePath);
                // The file part is always labelled application/octet-stream and uses only the file
                // name, without its directory.
                string fileHeader = string.Format(
                    "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: application/octet-stream\r\n\r\n",
                    boundary, fileFieldName, fileName);
                byte[] fileHeaderBytes = encoding.GetBytes(fileHeader);
                requestStream.Write(fileHeaderBytes, 0, fileHeaderBytes.Length);

                // 读取文件内容并写入请求流
                byte[] bufferForFile = new byte[4096];
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    int bytesRead;
                    while ((bytesRead = fs.Read(bufferForFile, 0, bufferForFile.Length)) > 0)
                    {
                        requestStream.Write(bufferForFile, 0, bytesRead);
                    }
                }

                // === 3. 写入结束边界 ===
                string footer = string.Format("\r\n--{0}--\r\n", boundary);
                // The footer's leading CRLF also ends the file part's content, which is why no
                // separate CRLF follows the file bytes.
                byte[] footerBytes = encoding.GetBytes(footer);
                requestStream.Write(footerBytes, 0, footerBytes.Length);
            }

            // 获取响应
            using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                string result = reader.ReadToEnd();

                // Only 200 counts as success. Any other code that reaches here, such as 201 or
                // 204, is turned into an Exception carrying the code and the body.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return result;
                }
                else
                {
                    throw new Exception(string.Format("response.StatusCode:{0},msg:{1}", ((int)response.StatusCode).ToString(), result));
                }
            }
        }
        catch (System.Net.WebException webEx)
        {
            // 处理网络异常（如服务器返回 4xx/5xx）
            if (webEx.Response != null)
            {
                // Error replies (4xx/5xx) are rethrown as a plain Exception whose message holds
                // the numeric status and the response body. The original WebException is not kept
                // as an inner exception.
                using (var resp = (HttpWebResponse)webEx.Response)
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    throw new Exception(string.Format("response.StatusCode:{0},msg:{1}", ((int)resp.StatusCode).ToString(), reader.ReadToEnd()));
                }
            }
            // Failures with no response, such as timeouts or DNS errors, propagate as the original
            // WebException.
            throw;
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            try
            {
                if (webRequest != null) webRequest.Abort();
                webRequest = null;
            }
            catch { }
        }
    }

    /// <summary>
    /// Delegates to WebServiceRequest.Call with the URL, method name and arguments and returns its
    /// string result boxed as object. stepMsg is reset to "step:". classname is filled in from the
    /// URL when empty, but it is not passed on.
    /// </summary>
    public static object InvokeWebService(string url, string classname, string methodname, object[] args, ref string stepMsg)
    {
        stepMsg = "step:";
        if (string.IsNullOrEmpty(classname))
        {
            classname = GetWsClassName(url);
        }

        try
        {
            return WebServiceRequest.Call(url, methodname, args);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    private static string GetWsClassName(string wsUrl)
	{
        string[] parts = wsUrl.Split('/');
        string[] pps = parts[parts.Length - 1].Split('.');
        return pps[0];
    }


    /// <summary>
    /// 下载文件
    /// </summary>
    /// <param name="url"></param>
    /// <param name="savePath"></param>
    /// <param name="defaultExt"></param>
    /// <returns></returns>
    public static string DownloadFile(string url, string savePath, string defaultExt = ".png")
    {
        // Downloads url with a GET and saves it in savePath under a name made from
        // Pubfunc.RandomNo plus an extension, then returns the full path. An error status makes
        // GetResponse throw before any file is created.
        HttpWebRequest webRequest = null;
        HttpWebResponse webResponse = null;
        try
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((a, b, chain, sslErrs) => sslErrs == SslPolicyErrors.None);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            ServicePointManager.DefaultConnectionLimit = 512;
            Encoding encoding = Encoding.UTF8;
            webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "GET";
            webRequest.Timeout = 600000;
            webRequest.KeepAlive = true;

            webResponse = (HttpWebResponse)webRequest.GetResponse();
            string fileExt = "";
            // Picks the extension in this order: the Content-Disposition file name, then the
            // Content-Type, then the last URL segment, then defaultExt. The throws inside this
            // block only route control into the fallback catch below.
            try
            {
                var contentDisposition = webResponse.GetResponseHeader("Content-Disposition");
                if (string.IsNullOrEmpty(contentDisposition))
                    throw new Exception("Content-Disposition is null.");
                // A malformed Content-Disposition header throws FormatException here, which also
                // leads to the fallback.
                var cd = new System.Net.Mime.ContentDisposition(contentDisposition);
                fileExt = Pubfunc.GetFileExtend(cd.FileName);
                if (string.IsNullOrEmpty(fileExt))
                    throw new Exception("ext not found.");
            }
            catch (Exception ex)
            {
                fileExt = Pubfunc.GetExtFromContentType(webResponse.ContentType);
                if (string.IsNullOrEmpty(fileExt))
                    fileExt = Pubfunc.GetFileExtend(url.Substring(url.LastIndexOf("/")));
            }

            if (string.IsNullOrEmpty(fileExt))
                fileExt = defaultExt;

            string fileName = Pubfunc.RandomNo() + fileExt;
            var newFile = Path.Combine(savePath, fileName);

            using (Stream stream = webResponse.GetResponseStream())
            {
                // FileMode.Create overwrites an existing file of the same name. The savePath
                // directory must already exist.
                using (FileStream fileStream = new FileStream(newFile, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[1024];
                    int bytesRead;
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);
                    }
                    fileStream.Close();  // 显示关闭文件流
                }
                stream.Close();  // 关闭响应流
            }
            return newFile;
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            try
            {
                if (webResponse != null) webResponse.Close();
                if (webRequest != null) webRequest.Abort();
                webResponse = null;
                webRequest = null;
            }
            catch { }
        }

    }


}
