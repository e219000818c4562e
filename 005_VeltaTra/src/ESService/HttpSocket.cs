using System;
using System.Net.Sockets;
using System.Text;

namespace ESService
{
    /// <summary>
    /// A TCP connection through an HTTP proxy (CONNECT), for the IM notifications that cIMA sends to
    /// a server behind a proxy (written from its caller).
    /// </summary>
    public static class HttpSocket
    {
        /// <summary>Opens the tunnel to ip:port through the proxy; a blank user sends no credentials.
        /// Throws when the proxy does not answer 200.</summary>
        public static Socket connectViaHTTPProxy(string ip, int port, string proxyServer, int proxyPort, string userName, string userPwd)
        {
            var so = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            so.Connect(proxyServer, proxyPort);
            var req = new StringBuilder($"CONNECT {ip}:{port} HTTP/1.1\r\nHost: {ip}:{port}\r\n");
            if (!string.IsNullOrEmpty(userName))
                req.Append("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + userPwd)) + "\r\n");
            so.Send(Encoding.ASCII.GetBytes(req.Append("\r\n").ToString()));
            // The answer's head ends at an empty line; nothing of the tunnel follows before the request.
            var head = new StringBuilder();
            var b = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && so.Receive(b) == 1) head.Append((char)b[0]);
            string[] status = head.ToString().Split(' ');
            if (status.Length < 2 || status[1] != "200")
            {
                so.Close();
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            return so;
        }
    }
}
