/*
 * Connects to a TCP server with a 3-second timeout and starts a background thread that decodes
 * incoming UTF-8 text. The thread cuts the text into <Message>…</Message> frames and raises `Recv`
 * with each parsed message. Partial frames are carried over until their closing tag arrives.
 * `Send` writes raw UTF-8 text, and `Dispose` shuts down the socket and aborts the reader. Errors
 * in reading, parsing and sending are swallowed.
 */
namespace EsWeb.Utility.Im
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class ImClient : IDisposable
    {
        /// <summary>
        /// Raised on the background reader thread, not on the thread that called `Connect`.
        /// </summary>
        public event Action<cMsgInfoNew> Recv;

        private Socket socket;
        private Thread bk;

        private ImClient(Socket socket)
        {
            this.socket = socket;
            this.bk = new Thread(GetMessageFromServer);
            // Reading starts before `Connect` returns, so a message that arrives before a handler
            // is attached to `Recv` is parsed and dropped.
            this.bk.Start();
        }

        public static ImClient Connect(string server, int port)
        {
            if (ComputerHelper.IsLocalHost(server))
            {
                server = "127.0.0.1";
            }
            else
            {
                if (!IPAddress.TryParse(server, out _))
                {
                    // A host name resolves to its first IPv4 address. `First` throws if the host
                    // has none.
                    server = Dns.GetHostEntry(server).AddressList.First(t => t.AddressFamily == AddressFamily.InterNetwork).ToString();
                }
            }
            IPEndPoint ipE = new IPEndPoint(IPAddress.Parse(server), port);

            //创建socket对象 
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ManualResetEvent wait = new ManualResetEvent(false);
            //链接服务器端 
            socket.BeginConnect(ipE, (state) =>
            {
                wait.Set();
            }, socket);
            // `Connect` waits at most 3000 ms. If the socket is not connected by then, it returns
            // null.
            wait.WaitOne(3000, false);
            if (socket.Connected)
            {
                return new ImClient(socket);
            }
            else
            {
                return null;
            }
        }

        private void GetMessageFromServer()
        {
            try
            {
                string before = "";
                // A single `Decoder` keeps incomplete multibyte sequences between reads, so a
                // UTF-8 character split across two `Receive` calls still decodes correctly.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                while (true)
                {
                    byte[] buffer = new byte[4096];
                    int count = socket.Receive(buffer);
                    //一直接收不到数据,退出线程
                    if (count == 0)
                    {
                        break;
                    }
                    //将网络字节流解码为字符串
                    char[] chars = new char[decoder.GetCharCount(buffer, 0, count)];
                    int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
                    before = before + new string(chars, 0, charCount);
                    //解包
                    before = UnPack(before);
                }
            }
            catch
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// The constant 10 is the length of "&lt;/Message&gt;". For example,
        /// "&lt;Message&gt;a&lt;/Message&gt;&lt;Mess" passes "&lt;Message&gt;a&lt;/Message&gt;" to
        /// `DealMsg` and returns "&lt;Mess". Any text before a frame's opening tag is discarded.
        /// </summary>
        private string UnPack(string orgStr)
        {
            string str = "";
            int startIndex = orgStr.IndexOf("<Message>");
            int endIndex = orgStr.IndexOf("</Message>");
            if (startIndex == -1 || endIndex == -1)
            {
                return orgStr;
            }
            do
            {
                //协议 + 数据
                str = orgStr.Substring(startIndex, endIndex - startIndex + 10);

                //调用处理缓存中数据的方法
                DealMsg(str);
                orgStr = orgStr.Substring(endIndex + 10);

                startIndex = orgStr.IndexOf("<Message>");
                endIndex = orgStr.IndexOf("</Message>");
            }
            while (startIndex != -1 && endIndex != -1);
            return orgStr;
        }

        /// <summary>
        /// Parse failures and exceptions thrown by `Recv` handlers are swallowed, so one bad frame
        /// does not stop the reader.
        /// </summary>
        private void DealMsg(string msg)
        {
            try
            {
                if (string.IsNullOrEmpty(msg))
                {
                    return;
                }
                cMsgInfoNew missage = new cMsgInfoNew();
                missage.FromXml(msg);

                this.Recv?.Invoke(missage);
            }
            catch
            {
                //因关闭客户端终止imclient服务导致终止线程，不需要弹出提示
            }
        }

        /// <summary>
        /// The reader thread also calls this when receiving fails. The thread is only aborted while
        /// its state is Running, and all errors here are ignored.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (socket != null)
                {
                    if (socket.Connected)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    socket.Close();
                }
                if (bk != null)
                {
                    if (bk.ThreadState == ThreadState.Running)
                    {
                        bk.Abort();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// No framing is added to the text, and send errors are silently ignored.
        /// </summary>
        public void Send(string msg)
        {
            try
            {
                socket.Send(Encoding.UTF8.GetBytes(msg));
            }
            catch
            {
            }
        }
    }
}
