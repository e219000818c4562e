// Stand-in for WeCom's (WeChat Work) message-crypto library "wxCrypt", which NuGet does not serve:
// the members EsWeb calls (WxHelper, WxLinkController). Callback messages are signed with SHA1 over
// the sorted token, timestamp, nonce and ciphertext, and encrypted with AES-256-CBC (key = base64 of
// the 43-character EncodingAESKey, IV = its first 16 bytes, PKCS#7 padding to 32 bytes); the plain
// text is 16 random bytes, the message length (4 bytes, network order), the message and the corp id.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace wxCrypt.Tencent
{
    public class WXBizMsgCrypt
    {
        public const int WXBizMsgCrypt_OK = 0;
        public const int WXBizMsgCrypt_ValidateSignature_Error = -40001;
        public const int WXBizMsgCrypt_ParseXml_Error = -40002;
        public const int WXBizMsgCrypt_ComputeSignature_Error = -40003;
        public const int WXBizMsgCrypt_IllegalAesKey = -40004;
        public const int WXBizMsgCrypt_ValidateCorpid_Error = -40005;
        public const int WXBizMsgCrypt_DecryptAES_Error = -40007;

        private readonly string m_sToken, m_sEncodingAESKey, m_sCorpID;

        public WXBizMsgCrypt(string sToken, string sEncodingAESKey, string sCorpID)
        {
            m_sToken = sToken;
            m_sEncodingAESKey = sEncodingAESKey;
            m_sCorpID = sCorpID;
        }

        /// <summary>Checks the signature of the URL check and decrypts its echo string.</summary>
        public int VerifyURL(string sMsgSignature, string sTimeStamp, string sNonce, string sEchoStr, ref string sReplyEchoStr)
        {
            int ret = VerifySignature(m_sToken, sTimeStamp, sNonce, sEchoStr, sMsgSignature);
            if (ret != 0) return ret;
            return Decrypt(sEchoStr, ref sReplyEchoStr);
        }

        /// <summary>Checks the signature of a posted message (its &lt;Encrypt&gt; element) and decrypts it.</summary>
        public int DecryptMsg(string sMsgSignature, string sTimeStamp, string sNonce, string sPostData, ref string sMsg)
        {
            string encrypt;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(sPostData);
                encrypt = doc.DocumentElement.SelectSingleNode("Encrypt").InnerText;
            }
            catch (Exception)
            {
                return WXBizMsgCrypt_ParseXml_Error;
            }
            int ret = VerifySignature(m_sToken, sTimeStamp, sNonce, encrypt, sMsgSignature);
            if (ret != 0) return ret;
            return Decrypt(encrypt, ref sMsg);
        }

        public static int GenarateSinature(string sToken, string sTimeStamp, string sNonce, string sMsgEncrypt, ref string sMsgSignature)
        {
            try
            {
                var parts = new[] { sToken, sTimeStamp, sNonce, sMsgEncrypt };
                Array.Sort(parts, string.CompareOrdinal);
                var hash = SHA1.HashData(Encoding.ASCII.GetBytes(string.Concat(parts)));
                sMsgSignature = Convert.ToHexString(hash).ToLowerInvariant();
                return WXBizMsgCrypt_OK;
            }
            catch (Exception)
            {
                return WXBizMsgCrypt_ComputeSignature_Error;
            }
        }

        private static int VerifySignature(string sToken, string sTimeStamp, string sNonce, string sMsgEncrypt, string sSigture)
        {
            string hash = "";
            int ret = GenarateSinature(sToken, sTimeStamp, sNonce, sMsgEncrypt, ref hash);
            if (ret != 0) return ret;
            return hash == sSigture ? WXBizMsgCrypt_OK : WXBizMsgCrypt_ValidateSignature_Error;
        }

        private int Decrypt(string sEncrypt, ref string sMsg)
        {
            if (m_sEncodingAESKey == null || m_sEncodingAESKey.Length != 43) return WXBizMsgCrypt_IllegalAesKey;
            byte[] plain;
            try
            {
                byte[] key = Convert.FromBase64String(m_sEncodingAESKey + "=");
                using var aes = Aes.Create();
                aes.Key = key;
                plain = aes.DecryptCbc(Convert.FromBase64String(sEncrypt), key.Take(16).ToArray(), PaddingMode.None);
                int pad = plain[^1];
                if (pad < 1 || pad > 32) pad = 0;
                plain = plain.Take(plain.Length - pad).ToArray();
            }
            catch (Exception)
            {
                return WXBizMsgCrypt_DecryptAES_Error;
            }
            try
            {
                int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(plain, 16));
                sMsg = Encoding.UTF8.GetString(plain, 20, len);
                string corpId = Encoding.UTF8.GetString(plain, 20 + len, plain.Length - 20 - len);
                if (corpId != m_sCorpID) return WXBizMsgCrypt_ValidateCorpid_Error;
            }
            catch (Exception)
            {
                return WXBizMsgCrypt_DecryptAES_Error;
            }
            return WXBizMsgCrypt_OK;
        }
    }
}
