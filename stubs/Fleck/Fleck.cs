// Stand-in for the Fleck library (WebSocket server), which NuGet does not serve here.
// Written from its caller (006 WebSocketConfig and Extensions.Addr): only the members they use.
// A TcpListener accepts the clients (through TLS for wss:// with Certificate set), answers the HTTP
// upgrade handshake (RFC 6455) and hands the stream to System.Net.WebSockets for the frames.
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        bool IsAvailable { get; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        readonly Uri _location;
        TcpListener _listener;

        public X509Certificate2 Certificate { get; set; }

        public WebSocketServer(string location)
        {
            _location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            var ip = _location.Host == "0.0.0.0" ? IPAddress.Any : IPAddress.Parse(_location.Host);
            _listener = new TcpListener(ip, _location.Port);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    var conn = new WebSocketConnection(client);
                    config(conn);
                    _ = conn.Run(_location.Scheme == "wss" ? Certificate : null);
                }
            });
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }

    class ConnectionInfo : IWebSocketConnectionInfo
    {
        public string ClientIpAddress { get; set; }
    }

    class WebSocketConnection : IWebSocketConnection
    {
        readonly TcpClient _client;
        WebSocket _ws;

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = m => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; }
        public bool IsAvailable => _ws != null && _ws.State == WebSocketState.Open;

        public WebSocketConnection(TcpClient client)
        {
            _client = client;
            ConnectionInfo = new ConnectionInfo { ClientIpAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() };
        }

        public async Task Run(X509Certificate2 cert)
        {
            try
            {
                System.IO.Stream stream = _client.GetStream();
                if (cert != null)
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(cert);
                    stream = ssl;
                }
                if (!await Handshake(stream)) { _client.Close(); return; }
                _ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                OnOpen();
                var buf = new byte[8192];
                var msg = new System.IO.MemoryStream();
                while (_ws.State == WebSocketState.Open)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (r.EndOfMessage)
                    {
                        if (r.MessageType == WebSocketMessageType.Text) OnMessage(Encoding.UTF8.GetString(msg.ToArray()));
                        msg.SetLength(0);
                    }
                }
            }
            catch (Exception) { }
            Close();
            OnClose();
        }

        /// <summary>Reads the HTTP upgrade request and answers 101 with the accept key of RFC 6455.</summary>
        static async Task<bool> Handshake(System.IO.Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one, 0, 1) == 0 || head.Length > 16384) return false;
                head.Append((char)one[0]);
            }
            string key = null;
            foreach (var line in head.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            }
            if (key == null) return false;
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(reply, 0, reply.Length);
            return true;
        }

        public Task Send(string message)
        {
            return _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public void Close()
        {
            try
            {
                if (_ws != null && _ws.State == WebSocketState.Open)
                    _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch (Exception) { }
            _client.Close();
        }
    }
}
