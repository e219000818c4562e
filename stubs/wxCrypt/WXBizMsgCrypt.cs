// Stand-in for WXBizMsgCrypt, WeCom's (WeChat Work) callback message encryption library, which NuGet
// does not serve here, with the members EsWeb's WxHelper calls. It does the protocol's work: the
// signature is the SHA-1 of token, timestamp, nonce and the cipher text sorted and joined; the text
// is AES-256-CBC with the key from EncodingAESKey (its first 16 bytes are the IV), padded to 32-byte
// blocks, and holds 16 random bytes, the message length (4 bytes, network order), the message and the
// receiver id, which must be the corp id given.
using System;
using System.Linq;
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

        private string Signature(string timeStamp, string nonce, string encrypt)
        {
            string[] parts = { m_sToken ?? "", timeStamp ?? "", nonce ?? "", encrypt ?? "" };
            Array.Sort(parts, StringComparer.Ordinal);
            byte[] hash = SHA1.HashData(Encoding.ASCII.GetBytes(string.Concat(parts)));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private int Decrypt(string encrypt, ref string msg)
        {
            byte[] key;
            try
            {
                key = Convert.FromBase64String((m_sEncodingAESKey ?? "") + "=");
            }
            catch (FormatException)
            {
                return WXBizMsgCrypt_IllegalAesKey;
            }
            if (key.Length != 32) return WXBizMsgCrypt_IllegalAesKey;
            try
            {
                using Aes aes = Aes.Create();
                aes.Key = key;
                byte[] plain = aes.DecryptCbc(Convert.FromBase64String(encrypt), key.Take(16).ToArray(), PaddingMode.None);
                int pad = plain[^1];
                if (pad < 1 || pad > 32) pad = 0;
                plain = plain.Take(plain.Length - pad).ToArray();
                int len = (plain[16] << 24) | (plain[17] << 16) | (plain[18] << 8) | plain[19];
                msg = Encoding.UTF8.GetString(plain, 20, len);
                string corpId = Encoding.UTF8.GetString(plain, 20 + len, plain.Length - 20 - len);
                return corpId == m_sCorpID ? WXBizMsgCrypt_OK : WXBizMsgCrypt_ValidateCorpid_Error;
            }
            catch (Exception)
            {
                return WXBizMsgCrypt_DecryptAES_Error;
            }
        }

        /// <summary>Checks the URL WeCom calls on setup and gives back its decrypted echo text.</summary>
        public int VerifyURL(string sMsgSignature, string sTimeStamp, string sNonce, string sEchoStr, ref string sReplyEchoStr)
        {
            if (Signature(sTimeStamp, sNonce, sEchoStr) != sMsgSignature) return WXBizMsgCrypt_ValidateSignature_Error;
            return Decrypt(sEchoStr, ref sReplyEchoStr);
        }

        /// <summary>Checks and decrypts a posted message (its Encrypt element) into its XML text.</summary>
        public int DecryptMsg(string sMsgSignature, string sTimeStamp, string sNonce, string sPostData, ref string sMsg)
        {
            string encrypt;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sPostData);
                encrypt = doc.DocumentElement.SelectSingleNode("Encrypt")?.InnerText;
            }
            catch (XmlException)
            {
                return WXBizMsgCrypt_ParseXml_Error;
            }
            if (encrypt == null) return WXBizMsgCrypt_ParseXml_Error;
            if (Signature(sTimeStamp, sNonce, encrypt) != sMsgSignature) return WXBizMsgCrypt_ValidateSignature_Error;
            return Decrypt(encrypt, ref sMsg);
        }
    }
}
