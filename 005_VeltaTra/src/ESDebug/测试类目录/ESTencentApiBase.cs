/*
 * Base class for signed JSON POST calls to a cloud API, plus file and base64 helpers used by
 * derived OCR classes. It keeps a credential pair. ApiPost signs each request with TC3-HMAC-SHA256
 * in a fixed order: canonical request, its hash, the string to sign, a chain of HMAC key
 * derivations, then the Authorization header. It then sends the payload with action, timestamp,
 * version and region headers. As it goes, ApiPost appends each stage to ErrDesc. On any exception
 * it returns that trace instead of a response body, so callers always get a string. sha256Hex and
 * hmac256 both encode text through the shared UTF-8 encoder, which keeps the hashed bytes
 * identical to the bytes sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
namespace ESDebug.测试类目录
{
    public class ESTencentApiBase
    {
        protected string SecretId = "";

        protected string SecretKey = "";
        /// <summary>
        /// Trace text shared by calls on the same instance and reset at the start of each ApiPost.
        /// </summary>
        private string ErrDesc = "";

        /// <summary>
        /// This value is used both in the signed canonical headers and as the real Content-Type
        /// header. The two must be identical, or the server's recomputed signature will not match.
        /// </summary>
        protected string CT_JSON = "application/json; charset=utf-8";

        protected System.Text.UTF8Encoding m_Encoding = new UTF8Encoding();
        public ESTencentApiBase(string secretId, string secretKey)
        {
            this.SecretId = secretId;
            this.SecretKey = secretKey;
        }

        /// <summary>
        /// ap is used as the region. The method returns the response body, or the trace plus the
        /// exception message when any step throws. Callers can tell the two apart only by their
        /// content.
        /// </summary>
        protected string ApiPost(string host, string service, string  ap, string action, string payload)
        {
            try
            {
                ErrDesc = "ErrorDesc: \n Host:" + host + "\n service:" + service + "\n ap:" + ap + "\n action:" + action;
                // The Unix epoch is converted to local time so that subtracting it from the local
                // DateTime.Now gives seconds since the epoch.
                System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                string region = ap;
                string version = "2018-11-19";
                string algorithm = "TC3-HMAC-SHA256";
                // Convert.ToInt64 turns the elapsed seconds into a whole number. The same string
                // is signed and also sent as X-TC-Timestamp, so the two always agree.
                string timestamp = Convert.ToInt64((DateTime.Now - startTime).TotalSeconds).ToString();

            // The credential scope date uses the UTC date, which matches the date that the
            // timestamp implies.
            string date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToInt64(timestamp)).ToString("yyyy-MM-dd");
            string httpRequestMethod = "POST";
            string canonicalURI = "/";
            string canonicalQueryString = "";
           
                // Each header is a lowercase name:value line ending in a newline, listed in the
                // same order as signedHeaders.
                string canonicalHeaders = "content-type:" + CT_JSON + "\nhost:" + host + "\n";


            string signedHeaders = "content-type;host";
            string hashedRequestPayload = sha256Hex(payload);
            // canonicalHeaders already ends with a newline, so the extra newline added here leaves
            // the empty line that the canonical format expects before signedHeaders.
            string canonicalRequest = httpRequestMethod + "\n"
                    + canonicalURI + "\n"
                    + canonicalQueryString + "\n"
                    + canonicalHeaders + "\n"
                    + signedHeaders + "\n"
                    + hashedRequestPayload;
                ErrDesc += "\n canonicalRequest:" + canonicalRequest;
            // The same scope appears in the string to sign and in the Authorization credential.
            string credentialScope = date + "/" + service + "/" + "tc3_request";

            string hashedCanonicalRequest = sha256Hex(canonicalRequest);
            string stringToSign = algorithm + "\n" +
                    timestamp + "\n" +
                    credentialScope + "\n" +
                    hashedCanonicalRequest;
                ErrDesc += "\n stringToSign" + stringToSign;
            // Key derivation chain: HMAC keyed with "TC3" plus the secret key over the date, then
            // over the service, then over "tc3_request". The final key signs stringToSign.
            byte[] secretDate = hmac256(m_Encoding.GetBytes("TC3" + SecretKey), date);

            byte[] secretService = hmac256(secretDate, service);
            byte[] secretSigning = hmac256(secretService, "tc3_request");
             // BitConverter yields text like "AB-01-...", so lowercasing and removing the dashes
             // gives 64 lowercase hex characters.
             string signature = BitConverter.ToString(hmac256(secretSigning, stringToSign)).ToLower().Replace("-", "");
                ErrDesc += "\n signature:" + signature;
             string authorization = algorithm + " "
                    + "Credential=" + SecretId + "/" + credentialScope + ", "
                    + "SignedHeaders=" + signedHeaders + ", "
                    + "Signature=" + signature;
                ErrDesc += "\n authorization:" + authorization;

                string resutl = "";

                // The request goes to the host's root, which matches canonicalURI "/". The Host
                // header must equal the host that was signed.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + host);
                request.Method = "POST";
                request.ContentType = CT_JSON;
                request.Host = host;
                request.Headers.Add("Authorization", authorization);
                request.Headers.Add("X-TC-Action", action);
                request.Headers.Add("X-TC-Timestamp", timestamp);
                request.Headers.Add("X-TC-Version", version);
                request.Headers.Add("X-TC-Region", region);

                byte[] payloadb = System.Text.Encoding.UTF8.GetBytes(payload);
                // The body bytes are UTF-8, the same encoding used to hash the payload, so the
                // signed hash matches what is sent.
                request.ContentLength = payloadb.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(payloadb, 0, payloadb.Length);
                    stream.Close();
                }
                ErrDesc += "\nWrite data completed";

                // For an error HTTP status, GetResponse throws WebException, and the catch then
                // returns the trace instead of a body.
                using (var streamReader = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
                {
                    resutl = streamReader.ReadToEnd();
                }

                ErrDesc += "\nGetResponse completed";

                return resutl;

            }
            catch (Exception ex)
            {
                return ErrDesc + "\n Errror:" + ex.Message;
            }
        }
        /// <summary>
        /// The extension is the text after the last dot, lowercased. Any type other than pdf is
        /// decoded as a bitmap and re-encoded: png, jpg/jpeg, bmp and gif keep their format, and
        /// any other extension becomes JPEG. PDF bytes are read unchanged. A name with no dot gives
        /// LastIndexOf -1, so Substring(0, Length) takes the whole name, which is treated as an
        /// image and saved as JPEG. On failure the method returns "ImageToBase64 Error:" plus the
        /// message instead of throwing.
        /// </summary>
        protected static string ImageToBase64(string fileFullName)
        {
            try
            {
                byte[] buffer;
                string imgType = fileFullName.Substring(fileFullName.LastIndexOf('.') + 1, fileFullName.Length - fileFullName.LastIndexOf('.') - 1).ToLower();

                if (imgType != "pdf")
                {
                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(fileFullName);
                    MemoryStream ms = new MemoryStream();
                    System.Drawing.Imaging.ImageFormat format = imgType == "png" ? System.Drawing.Imaging.ImageFormat.Png
                        : (imgType == "jpg" || imgType == "jpeg") ? System.Drawing.Imaging.ImageFormat.Jpeg
                        : (imgType == "bmp") ? System.Drawing.Imaging.ImageFormat.Bmp
                        : (imgType == "gif") ? System.Drawing.Imaging.ImageFormat.Gif :
                                 System.Drawing.Imaging.ImageFormat.Jpeg;
                    bmp.Save(ms, format);
                    buffer = new byte[ms.Length];
                    //Image.Save()会改变MemoryStream的位置，需要))重新Seek到开头，
                    //否则ms.Read将返回为0，因为已经是在坏位置上了  
                    ms.Position = 0;
                    ms.Read(buffer, 0, (int)ms.Length);
                    ms.Close();
                    bmp.Dispose();
                }
                else
                {
                    FileStream pdfFile = new FileStream(fileFullName, FileMode.Open);
                    buffer = new byte[pdfFile.Length];
                    pdfFile.Read(buffer, 0, buffer.Length);
                    pdfFile.Close();
                }
                return Convert.ToBase64String(buffer);
            }
            catch (Exception ex)
            {
                return "ImageToBase64 Error:" + ex.Message;
            }
        }

        /// <summary>
        /// Whatever the extension of imgPath, the decoded image is always written as JPEG. It
        /// returns false on any exception, such as invalid base64, image data that cannot be
        /// decoded, or a path that cannot be written.
        /// </summary>
        protected static bool Base64ToImage(string strbase64, string imgPath)
        {
            try
            {
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(strbase64));
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms);
                bmp.Save(imgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Close();
                bmp.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the raw 32-byte MAC, not hex, because each derivation step uses it directly as
        /// the next key.
        /// </summary>
        protected byte[] hmac256(byte[] key, string msg)
        {
           byte[] byteArray = m_Encoding.GetBytes(msg);
            using (System.Security.Cryptography.HMACSHA256 mac = new HMACSHA256(key))
            {
                return mac.ComputeHash(byteArray);

            }

        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes of s as 64 lowercase hex characters, which is the
        /// form the signature format expects for hashes.
        /// </summary>
        protected string sha256Hex(string s)
        {
           System.Security.Cryptography.SHA256Managed sha256 = new SHA256Managed();

                    byte[] byteArray = m_Encoding.GetBytes(s);
            byte[] hash = sha256.ComputeHash(byteArray);
            sha256.Clear();
            return BitConverter.ToString(hash).ToLower().Replace("-", "");
        }

    }
}
