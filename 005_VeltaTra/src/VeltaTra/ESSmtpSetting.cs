/*
 * Plain public-field holder for SMTP mail settings: server, port, account, address, password,
 * nickname, auth mode, SSL flag and a maximum count, with strings defaulting to empty.
 */
namespace VeltaTra
{
    using ESCore;
    using CLDBCommon;
    using System;

    public class ESSmtpSetting
    {
        public bool UseSmtp;
        public String SmtpServer = "";
        public String EmailAccount = "";
        public String EmailAddress = "";
        public String EmailPassword = "";
        public String NickName = "";
        public int SmtpPort;
        public int SmtpAuth;
        public bool UseSSL;
        public int SmtpMaxNum;
    }
}
