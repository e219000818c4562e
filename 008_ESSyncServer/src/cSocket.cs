/*
 * Accepts TCP clients, turns their UTF-8 text into complete Message elements and sends replies
 * back by client key. Init binds and listens, starts the accept thread and creates modMQ's queue.
 * Each accepted socket is stored in dict under its RemoteEndPoint string and gets its own receive
 * thread. That thread appends decoded text to a per-connection buffer, cuts out every complete
 * element and enqueues it, keeping any trailing fragment for the next read. SendMsg2Client finds
 * the socket by the same key, RemoveSocketClient shuts it down and forgets it, and dict also
 * guards dictThread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class cSocket
{
    Dictionary<string, Socket> dict = new Dictionary<string, Socket>();
    Dictionary<string, Thread> dictThread = new Dictionary<string, Thread>();

    private Thread threadWatch;
    private Socket socketWatch;

    public void Init(int port)
    {

        socketWatch = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        IPEndPoint ipEndpoint = new IPEndPoint(IPAddress.Any, port);

        int errcnt = 0;
        // Up to 20 bind attempts 2 seconds apart, about 40 seconds at most.
        while (errcnt < 20)
        {
            try
            {
                socketWatch.Bind(ipEndpoint);
                modLogFile.WriteLog_("绑定监听端口成功。");
                break;

            }
            catch (Exception ex)
            {
                errcnt++;
                modLogFile.WriteLog_("绑定监听端口(" + port.ToString() + ")失败：" + ex.Message + ",继续尝试绑定...");
                System.Threading.Thread.Sleep(2000);
            }
        }

        // Up to 10 pending connections can wait for Accept.
        socketWatch.Listen(10);

        threadWatch = new Thread(WatchConnection);
        threadWatch.IsBackground = true;
        threadWatch.Start();

        // Enqueue and Dequeue use the queue created here, so Init must run before the message
        // agent starts its worker.
        modMQ.Init();

        modLogFile.WriteLog_("服务器(" + port.ToString() + ")监听成功，等待客户端连接......");
    }




    public void Dispose()
    {
        try
        {
            // Connected sockets are shut down, but their entries stay in dict.
            lock (dict)
            {
            foreach (Socket client in dict.Values)
            {
                if (client != null && client.Connected)
                {
                    client.Shutdown(SocketShutdown.Both);
                }
            }
            }
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("释放Socket出错：" + ex.Message);
        }

    }

  
    #region 处理连接/断开连接/数据处理


    void WatchConnection(object obj)
    {

        while (true)
        {

            Socket sokConnection = socketWatch.Accept();
            lock (dict) dict.Add(sokConnection.RemoteEndPoint.ToString(), sokConnection);

            Thread th = new Thread(RecMsg);
            th.IsBackground = true;
            th.Start(sokConnection);

            lock (dict) dictThread.Add(sokConnection.RemoteEndPoint.ToString(), th);
      
        }
    }


    void RecMsg(object socketClient)
    {

        Socket s = socketClient as Socket;
        string sClientKey = s.RemoteEndPoint.ToString();
        
        string localStr = "";
        // One Decoder per connection keeps state between reads, so a multi-byte UTF-8 character
        // split across two reads is decoded correctly.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        while (true)
        {
            // Each read takes at most 1 MiB; a larger message arrives over several reads and is
            // joined in localStr.
            byte[] arrMsgRec = new byte[1048576];
            int length = -1;
            try
            {
                length = s.Receive(arrMsgRec);
                if (length == 0)//客户端已关闭
                {
                    RemoveSocketClient(sClientKey);
                    break;
                }
            }
            catch (Exception ex)
            {
                modLogFile.WriteLog_("从" + sClientKey + "接收消息出错：" + ex.Message);
                
             
                RemoveSocketClient(sClientKey);
                break;
            }

            char[] arrChars = new char[decoder.GetCharCount(arrMsgRec, 0, length)];
            decoder.GetChars(arrMsgRec, 0, length, arrChars, 0);
            string strSRec = new string(arrChars);

            localStr += strSRec;

            // localStr keeps only the unfinished tail that UnPack returns.
            localStr = UnPack(localStr, sClientKey);

            arrMsgRec = null;

            GC.Collect(2);//Gen2回收

        }
    }

    /// <summary>
    /// For xx&lt;Message Op="1"&gt;&lt;/Message&gt;yy, p1 is 2 and p2 is 18, so p2 - p1 + 10 = 26
    /// characters, including the closing tag, are enqueued. The string is cut at 28, returning yy
    /// to wait for more data. Text before the first &lt;Message is dropped.
    /// </summary>
    string UnPack(string orgStr, string sClientKey)
    {
        int p1 = orgStr.IndexOf("<Message");
        int p2 = orgStr.IndexOf("</Message>", Math.Max(p1, 0));
        while (p1 !=-1 && p2 != -1)
        {
            string sm = orgStr.Substring(p1, p2 - p1 + 10);
            modMQ.Enqueue(sClientKey, sm);

            orgStr = orgStr.Substring(p2 + 10);

            p1 = orgStr.IndexOf("<Message");
            p2 = orgStr.IndexOf("</Message>", Math.Max(p1, 0));
        }
        return orgStr;
    }


    public void SendMsg2Client(string clientKey, string msg)
    {
        // An empty key or message is ignored without logging.
        if (string.IsNullOrEmpty(clientKey) || string.IsNullOrEmpty(msg))
        {
            return;
        }

        byte[] arrSendMsg = Encoding.UTF8.GetBytes(msg);
        try
        {
            Socket client = null;
            // Only the lookup holds the lock; Send runs outside it.
            lock (dict)
            {
                if (CheckClientExist(clientKey)) client = dict[clientKey];
            }
            if (client == null)
            {
                modLogFile.WriteLog_("发送失败：" + clientKey + "已丢失连接");
                // Also removes the stale entry for a disconnected socket, so later sends to that
                // key skip the lookup work.
                RemoveSocketClient(clientKey);
                return;
            }

            client.Send(arrSendMsg);
        }
        catch (Exception e)
        {
            modLogFile.WriteLog_("给" + clientKey + "发送时异常：" + e.Message);
            
        }
    }


    /// <summary>
    /// Called under the dict lock. Returns true only for a socket that is present, non-null and
    /// connected.
    /// </summary>
    bool CheckClientExist(string clientKey)
    {


        if (!dict.ContainsKey(clientKey))
        {
            return false;
        }

        if (dict[clientKey] == null)
        {
            return false;
        }

        if (!dict[clientKey].Connected)
        {
            return false;
        }

        return true;


    }

    public void RemoveSocketClient(string key)
    {
        try
        {
            lock (dict)
            {
            if (dict.ContainsKey(key) && dict[key] != null && dict[key].Connected)
            {
                dict[key].Shutdown(SocketShutdown.Both);
            }

            // Removing a missing key does nothing, so a receive error and a failed send can both
            // remove the same client harmlessly.
            dict.Remove(key);
            dictThread.Remove(key);
            }
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("终止" + key + "的连接异常：" + ex.Message);
        }
    }




    #endregion


}
