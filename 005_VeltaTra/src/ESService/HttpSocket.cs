using System;
using System.Net.Sockets;
using System.Text;

namespace ESService
{
    // A TCP connection to ip:port through an HTTP
    // proxy (CONNECT), with basic authentication when a proxy user is given.
    public static class HttpSocket
    {
        public static Socket connectViaHTTPProxy(string ip, int port, string proxyServer, int proxyPort, string proxyUser, string proxyPwd)
        {
            Socket so = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            so.Connect(proxyServer, proxyPort);
            string req = "CONNECT " + ip + ":" + port + " HTTP/1.1\r\nHost: " + ip + ":" + port + "\r\n";
            if (!string.IsNullOrEmpty(proxyUser))
                req += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(proxyUser + ":" + proxyPwd)) + "\r\n";
            so.Send(Encoding.ASCII.GetBytes(req + "\r\n"));
            // The proxy's answer ends with an empty line; only a 200 opens the tunnel.
            StringBuilder resp = new StringBuilder();
            byte[] b = new byte[1];
            while (!resp.ToString().EndsWith("\r\n\r\n") && so.Receive(b) > 0)
                resp.Append((char)b[0]);
            string[] status = resp.ToString().Split(' ');
            if (status.Length < 2 || status[1] != "200")
            {
                so.Close();
                throw new Exception("proxy " + proxyServer + ":" + proxyPort + ": " + resp.ToString().Split('\r')[0]);
            }
            return so;
        }
    }
}
