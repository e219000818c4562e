/*
 * Sends mail by speaking SMTP directly over a socket. ESSmtpClient picks one of three
 * ISmtpConnection strategies (plain TCP, implicit TLS, or a STARTTLS upgrade) from EnableSSL, Host
 * and Port. It then drives EHLO, AUTH LOGIN, MAIL FROM/RCPT TO/DATA and QUIT through one shared
 * SmtpStream. SmtpStream appends CRLF to each written line and returns one raw read per reply.
 * Calls must run in the order Connect, Authenticate, Send, Close, since each step reads the reply
 * left by its own command. ESMailMessage holds the envelope, body and base64 attachments that Send
 * writes as a two-level multipart MIME message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;


/// <summary>
/// SmtpStream is null until Connect succeeds, and Authenticate and Send dereference it, so calling
/// them first throws NullReferenceException.
/// </summary>
public class ESSmtpClient
{
    private ISmtpConnection SmtpConnection { get; set; }
    private SmtpStream SmtpStream { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }

    public Boolean EnableSSL { get; set; }
    /// <summary>
    /// True only when EnableSSL is on and either Host, compared lowercased, ends with the
    /// hard-coded suffix, or Port is 587. For example, EnableSSL with port 465 on another host
    /// gives false, so Connect uses implicit TLS.
    /// </summary>
    public Boolean UseStartTls
    {
        get
        {
            if (!this.EnableSSL)
                return false;

            if (!string.IsNullOrEmpty(Host) && Host.ToLower().EndsWith("office365.com"))
                return true;

            if (Port == 587)
                return true;

            return false;
        }
    }

    public void Connect()
    {
        // The three conditions are mutually exclusive, so exactly one strategy is chosen. Each
        // strategy has already consumed the server greeting before it returns, so the next Read
        // sees the EHLO reply.
        if (!EnableSSL)
            this.SmtpConnection = new SmtpUnSafeConnection();

        if (EnableSSL && UseStartTls)
            this.SmtpConnection = new SmtpStartTlsConnection();

        if (EnableSSL && !UseStartTls)
            this.SmtpConnection = new SmtpSslConnection();

        this.SmtpStream = SmtpConnection.Connect(this.Host, this.Port);

        // EHLO is sent again even after a STARTTLS upgrade, because SMTP requires the client to
        // greet again over the new channel.
        this.SmtpStream.Write("EHLO d820");

        string strResponse = this.SmtpStream.Read();

        // Success means finding 250 anywhere in the text of one Read. Otherwise the whole reply
        // becomes the exception message.
        if (strResponse.IndexOf("250") == -1)
        {
            throw new Exception(strResponse);
        }
    }


    /// <summary>
    /// In the AUTH LOGIN exchange the server prompts twice with 334, and the client answers with
    /// the base64 user name, then the base64 password. A 235 reply means success. Any failure
    /// disposes the stream, so Connect must run again before a retry.
    /// </summary>
    public void Authenticate(string userName, string password)
    {
        try
        {

            this.SmtpStream.Write("AUTH LOGIN");

            string strResponse = this.SmtpStream.Read();

            if (strResponse.IndexOf("334") == -1)
            {
                throw new Exception(strResponse);
            }


            string b64UserName = Convert.ToBase64String(Encoding.Default.GetBytes(userName));

            this.SmtpStream.Write(b64UserName);

            

            strResponse = this.SmtpStream.Read();
            if (strResponse.IndexOf("334") == -1)
            {
                throw new Exception(strResponse);
            }

            string b64pwd = Convert.ToBase64String(Encoding.Default.GetBytes(password));

            this.SmtpStream.Write(b64pwd);

           

            strResponse = this.SmtpStream.Read();
            if (strResponse.IndexOf("235") == -1)
            {
                throw new Exception(strResponse);
            }
        }
        catch (Exception ex)
        {
            // Dispose nulls SmtpStream.Stream, which makes a later Close return without sending
            // QUIT.
            this.SmtpStream.Dispose();
            throw ex;
        }
    }

    public void Send(ESMailMessage mailMessage)
    {
        try
        {
            string cmd = string.Format("MAIL FROM:<{0}>", mailMessage.From);

            this.SmtpStream.Write(cmd);

            string strResponse = this.SmtpStream.Read();
            if (strResponse.IndexOf("250") == -1)
            {
                throw new Exception(strResponse);
            }

            // Each comma-separated entry of To is used exactly as written. The first recipient
            // that does not get 250 aborts the send.
            string[] receipts = mailMessage.To.Split(',');

            foreach (string receipt in receipts)
            {

                cmd = string.Format("RCPT TO:<{0}>", receipt);

                this.SmtpStream.Write(cmd);

                strResponse = this.SmtpStream.Read();


                if (strResponse.IndexOf("250") == -1)
                {
                    throw new Exception(strResponse);
                }
            }

            cmd = "DATA";

            this.SmtpStream.Write(cmd);

            strResponse = this.SmtpStream.Read();
            if (strResponse.IndexOf("354") == -1)
            {
                throw new Exception(strResponse);
            }

            // NickName and Subject are sent as encoded-words: UTF-8 bytes in base64, wrapped in
            // =?utf-8?B?...?=. For example, Subject "Hi" becomes =?utf-8?B?SGk=?=.
            cmd = string.Format("From: =?utf-8?B?{0}?=<{1}>", AuthStream(mailMessage.NickName), mailMessage.From);

            this.SmtpStream.Write(cmd);

            cmd = string.Format("To: <{0}>", string.Join(">, <", receipts));
            this.SmtpStream.Write(cmd);

            cmd = string.Format("Subject:=?utf-8?B?{0}?=", AuthStream(mailMessage.Subject));
            this.SmtpStream.Write(cmd);
            cmd = string.Format("Content-Type:multipart/mixed;boundary=\"unique-boundary-1\"");
            this.SmtpStream.Write(cmd);

            cmd = string.Format("Reply-To: " + mailMessage.From);
            this.SmtpStream.Write(cmd);

            cmd = string.Format("X-Priority: 3");
            this.SmtpStream.Write(cmd);

            cmd = string.Format("MIME-Version:1.0");
            this.SmtpStream.Write(cmd);
            
            // ToFileTime counts 100-nanosecond ticks since 1601 in local time, so two sends within
            // the same tick get the same id.
            cmd = string.Format("Message-Id: " + DateTime.Now.ToFileTime().ToString() + "@security.com");
            this.SmtpStream.Write(cmd);

            cmd = string.Format("Content-Transfer-Encoding:base64");
            this.SmtpStream.Write(cmd);

            cmd = string.Format("X-Mailer:ES Mail Sender");
            this.SmtpStream.Write(cmd);


            // This empty line ends the header block, and everything after it is the MIME body.
            cmd = "";
            this.SmtpStream.Write(cmd);

            cmd = AuthStream("This is a multi-part message in MIME format");
            this.SmtpStream.Write(cmd);

            cmd = "";
            this.SmtpStream.Write(cmd);
            
            // The outer boundary-1 multipart/mixed holds one multipart/alternative part
            // (boundary-2) with the text body, then one sibling part per attachment.
            cmd = "--unique-boundary-1";
            this.SmtpStream.Write(cmd);
            cmd = "Content-Type:multipart/alternative;Boundary=\"unique-boundary-2\"";
            this.SmtpStream.Write(cmd);

            cmd = "";
            this.SmtpStream.Write(cmd);

            cmd = "--unique-boundary-2";
            this.SmtpStream.Write(cmd);

            cmd = "Content-Type:text/plain;charset=utf-8";
            this.SmtpStream.Write(cmd);

            cmd = "Content-Transfer-Encoding:base64";
            this.SmtpStream.Write(cmd);

            cmd = "";
            this.SmtpStream.Write(cmd);

            // The body goes out as a single base64 line with no wrapping. Attachments differ:
            // AddAttachment wraps them at 76 characters.
            cmd = AuthStream(mailMessage.Body);

            this.SmtpStream.Write(cmd);

            cmd = "";
            this.SmtpStream.Write(cmd);

            cmd = "--unique-boundary-2--";
            this.SmtpStream.Write(cmd);
            // Attachments must be written after boundary-2 closes and before boundary-1 closes, so
            // they sit beside the alternative part and not inside it.
            this.Attachments(mailMessage.Attachments);

            cmd = "";
            this.SmtpStream.Write(cmd);
            
            cmd = "--unique-boundary-1--";
            this.SmtpStream.Write(cmd);


            // A line holding only a dot ends DATA, and a 250 reply here means the server accepted
            // the message.
            cmd = ".";
            this.SmtpStream.Write(cmd);

            strResponse = this.SmtpStream.Read();
            if (strResponse.IndexOf("250") == -1)
            {
                throw new Exception(strResponse);
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Returns silently if the client was never connected or is already disposed. Otherwise it
    /// sends QUIT, reads one reply without checking it, and releases the socket.
    /// </summary>
    public void Close()
    {
        if (this.SmtpStream == null)
            return;
        if (this.SmtpStream.Stream == null)
            return;
        this.SmtpStream.Write("QUIT");
        this.SmtpStream.Read();
        this.SmtpStream.Dispose();
    }

    /// <summary>
    /// Each value is already base64 with CRLF breaks from AddAttachment, so it is written verbatim.
    /// The part name is the encoded-word form of the key's file name.
    /// </summary>
    private void Attachments(Dictionary<string, string> attachments)
    {
        string displayName = "";
        foreach (KeyValuePair<string, string> kv in attachments)
        {
            displayName = Path.GetFileName(kv.Key);

            displayName = string.Format("=?utf-8?B?{0}?=", this.AuthStream(displayName));
            this.SmtpStream.Write("--unique-boundary-1");
            this.SmtpStream.Write("Content-Type:application/octet-stream;name=\"" + displayName + "\"");
            this.SmtpStream.Write("Content-Transfer-Encoding: base64");
            this.SmtpStream.Write("Content-Disposition:attachment;filename=\"" + displayName + "\"");
            this.SmtpStream.Write("");
            this.SmtpStream.Write(kv.Value);
            this.SmtpStream.Write("");
        }
    }

    /// <summary>
    /// Returns the base64 of the UTF-8 bytes of s; for example, "ab" gives YWI=. A null s throws
    /// from ToCharArray, and the exception is rethrown.
    /// </summary>
    private string AuthStream(string s)
    {
        try
        {
            

            s = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.ToCharArray()));
        }
        catch (Exception ex)
        {
            throw ex;
        }

        return s;
    }
}

/// <summary>
/// A plain TCP connection. The single read of up to 1024 bytes discards the server greeting.
/// </summary>
public class SmtpUnSafeConnection : ISmtpConnection
{
    public SmtpStream Connect(string host, int port)
    {
        SocketUtils socketUtils = new SocketUtils();

        Socket Socket = socketUtils.Connect(host, port);

        NetworkStream Stream = new NetworkStream(Socket, true);

        Byte[] buffer = new Byte[1024];

        Stream.Read(buffer, 0, buffer.Length);

        return new SmtpStream(Stream, Socket);
    }
}

public class SmtpSslConnection : ISmtpConnection
{
    public SmtpStream Connect(string host, int port)
    {
        SocketUtils socketUtils = new SocketUtils();

        Socket Socket = socketUtils.Connect(host, port);
        
        // The callback accepts the server certificate only when the platform reports no policy
        // errors, such as a name mismatch or an untrusted chain.
        SslStream SslStream = new SslStream(new NetworkStream(Socket, true), false, new RemoteCertificateValidationCallback(
        delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; }));

        try
        {
            // With implicit TLS the handshake runs right after the TCP connect, and the greeting
            // is read over TLS. On failure, closing the SslStream also closes the inner
            // NetworkStream and, because that stream owns it, the socket.
            SslStream.AuthenticateAsClient(host, null, SslProtocols.Default | SslProtocols.Tls11 | SslProtocols.Tls12, false);

            Byte[] buffer = new Byte[1024];

            SslStream.Read(buffer, 0, buffer.Length);
        }
        catch (Exception ex)
        {
            SslStream.Close();

            SslStream.Dispose();

            throw ex;
        }

        return new SmtpStream(SslStream, Socket);
    }
}



/// <summary>
/// Starts in plain text. It reads the greeting, sends EHLO, then sends STARTTLS and requires 220
/// before the handshake. It returns the same SmtpStream with its Stream swapped to the SslStream.
/// </summary>
public class SmtpStartTlsConnection : ISmtpConnection
{
    public SmtpStream Connect(string host, int port)
    {
        SocketUtils socketUtils = new SocketUtils();

        Socket Socket = socketUtils.Connect(host, port);

        SmtpStream SmtpStream = new SmtpStream(new NetworkStream(Socket, true), Socket);

        string strResponse = "";
        try
        {
            strResponse = SmtpStream.Read();

            SmtpStream.Write("EHLO d820");

            strResponse = SmtpStream.Read();
            if (strResponse.IndexOf("250") == -1)
            {
                throw new Exception(strResponse);
            }

            SmtpStream.Write("STARTTLS");

            strResponse = SmtpStream.Read();
            if (strResponse.IndexOf("220") == -1)
            {
                throw new Exception(strResponse);
            }
        }
        catch (Exception ex)
        {
            SmtpStream.Dispose();

            throw ex;
        }

        SslStream SslStream = new SslStream(SmtpStream.Stream, false, new RemoteCertificateValidationCallback(delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; }));

        try
        {
            string authHost = "";
            // For hosts with the hard-coded suffix, the handshake checks the certificate against a
            // fixed alias name instead of the connected host.
            if (host.ToLower().EndsWith("office365.com"))
            {
                //Office365 ssl aliase
                authHost = "mail.protection.outlook.com";
            }
            else
            {
                authHost = host;
            }
            SslStream.AuthenticateAsClient(authHost, null, SslProtocols.Default | SslProtocols.Tls11 | SslProtocols.Tls12, false);

            // Stream is swapped only after the handshake succeeds, so no later Write goes out
            // unencrypted on this path.
            SmtpStream.Stream = SslStream;
        }
        catch (Exception ex)
        {
            SslStream.Close();

            SslStream.Dispose();

            SmtpStream.Dispose();

            throw ex;
        }

        return SmtpStream;
    }
}

/// <summary>
/// Socket stays fixed, while Stream can be replaced by the STARTTLS upgrade.
/// </summary>
public class SmtpStream
{
    public Stream Stream { get; internal set; }

    public Socket Socket { get; private set; }

    public SmtpStream(Stream stream, Socket socket)
    {
        Stream = stream;

        Socket = socket;
    }

    /// <summary>
    /// Appends CRLF, encodes with Encoding.Default, and writes through a MemoryStream in chunks of
    /// at most 75 bytes. For example, a 160-byte line goes out as 75, 75 and 10.
    /// </summary>
    public void Write(string s)
    {
        s = s + "\r\n";

        Byte[] bs = Encoding.Default.GetBytes(s.ToCharArray());

        int count = 0;

        MemoryStream MemoryStream = new MemoryStream();

        MemoryStream.Write(bs, 0, bs.Length);

        MemoryStream.Seek(0, SeekOrigin.Begin);

        bs = new Byte[75];

        while ((count = MemoryStream.Read(bs, 0, bs.Length)) > 0)
        {
            if (count > 0)
                Stream.Write(bs, 0, count);
        }

        MemoryStream.Close();
    }

    /// <summary>
    /// Returns what one Read delivers: up to 1024 bytes decoded as UTF-8, or an empty string when
    /// the peer has closed. Longer replies, or replies split across packets, arrive in pieces.
    /// </summary>
    public String Read()
    {
        Byte[] bs = new Byte[1024];

        int count = Stream.Read(bs, 0, bs.Length);

        string returnResult = "";

        if (count > 0)
            returnResult = Encoding.UTF8.GetString(bs, 0, count);

        return returnResult;
    }

    /// <summary>
    /// Shuts down and closes the socket before the stream, then nulls both fields. A second call
    /// throws because Socket is null.
    /// </summary>
    public void Dispose()
    {
        Socket.Shutdown(SocketShutdown.Both);

        Socket.Close();

        Stream.Close();

        Stream.Dispose();

        Socket = null;

        Stream = null;
    }
}

/// <summary>
/// Creates an IPv4-only TCP socket. Send and receive timeouts are one hour (3,600,000 ms), after
/// which a blocked Read or Write throws.
/// </summary>
public class SocketUtils
{
    public Socket Connect(string host, int port)
    {
        Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        try
        {
            Socket.Connect(host, port);

            //Set timeout
            Socket.ReceiveTimeout = 3600000; //milliseconds
            Socket.SendTimeout = 3600000; //milliseconds

        }
        catch (Exception ex)
        {
            Socket.Close();

            Socket = null;

            throw ex;
        }

        return Socket;
    }
}




public interface ISmtpConnection
{
    SmtpStream Connect(string host, int port);
}

/// <summary>
/// Send throws if To, Subject or Body is null, while a null From produces MAIL FROM:&lt;&gt;.
/// </summary>
public class ESMailMessage
{
    public string From { get; set; }

    public string NickName { get; set; }

    public string To { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public Dictionary<string, string> Attachments { get; private set; }

    public ESMailMessage()
    {
        this.NickName = "";

        this.Attachments = new Dictionary<string, string>();
    }

    /// <summary>
    /// Skips a file whose name, without its directory, is already a key, so a same-named file from
    /// another folder is ignored. Read errors are swallowed and the file is simply not attached.
    /// File.Open failures still propagate, because the open is outside the try.
    /// </summary>
    public void AddAttachment(string file)
    {
        if (this.Attachments.ContainsKey(Path.GetFileName(file)))
            return;

        FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None);

        int count = 0;

        Byte[] bs = new Byte[4096];

        MemoryStream MemoryStream = new MemoryStream();

        try
        {
            while ((count = fileStream.Read(bs, 0, bs.Length)) > 0)
            {
                if (count > 0)
                    MemoryStream.Write(bs, 0, count);
            }

            // InsertLineBreaks adds CRLF every 76 characters. For example, a 3,000-byte file gives
            // 4,000 characters over 53 lines.
            string content = Convert.ToBase64String(MemoryStream.ToArray(), Base64FormattingOptions.InsertLineBreaks);

            Attachments.Add(Path.GetFileName(file), content);

            return;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            fileStream.Close();

            fileStream.Dispose();

            fileStream = null;
        }
    }
}
