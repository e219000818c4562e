/*
 * Provides two static helpers: modLogFile appends timestamped lines to one log file at a time, and
 * modMQ holds an in-memory queue of cMsgInfoNew messages. Init must run before any queue call.
 * Messages that arrive as XML with a host:port client key get the sender's address stamped on them
 * before they are queued.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Net.Mail;
using System.IO;
using System.Xml.Serialization;

/// <summary>
/// 函数功能大部分都是在平台上的同类型函数，但去掉了依赖
/// </summary>
public class modLogFile
{
    //文件操作
    private static StreamWriter m_oLogFile;

    //打开日志文件
    public static void OpenLogFile(string logFile)
    {
        // A second open is ignored while a file is open, even if it names a different path.
        if (m_oLogFile == null)
        {
            m_oLogFile = new StreamWriter(logFile, true, Encoding.UTF8);
            // AutoFlush writes each line to disk as soon as it is logged.
            m_oLogFile.AutoFlush = true;
        }
    }

    //关闭日志文件
    public static void CloseLogFile()
    {
        if (m_oLogFile != null)
        {
            m_oLogFile.Close();
            m_oLogFile.Dispose();
            m_oLogFile = null;
        }
    }

    //记录日志
    public static void WriteLog_(string msg)
    {
        if (m_oLogFile != null)
        {
            // When no file is open, the message is dropped without error.
            m_oLogFile.WriteLine(DateTime.Now.ToString() + " " + msg);
        }
    }
}

//消息队列
public class modMQ
{
    private static Queue<cMsgInfoNew> q;

    public static void Init()
    {
        // Calling Init again discards any messages still queued.
        q = new Queue<cMsgInfoNew>();
    }

    public static void Enqueue(string clientKey, string msg)
    {
        try
        {
            //clientKey的样式：192.168.100.146:25666
            string[] arrKey = clientKey.Split(':');

            var ci = new cMsgInfoNew();
            ci.FromXml(msg);
            ci.UserInfo.ClientIp = arrKey[0];
            // A key without ':', a non-numeric port or bad XML is caught below, so that message is
            // logged and dropped.
            ci.UserInfo.ClientPort = Int32.Parse(arrKey[1]);
            q.Enqueue(ci);
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in modMQ.Enqueue:" + ex.Message);
        }
    }

    public static void Enqueue(cMsgInfoNew mi)
    {
        q.Enqueue(mi);
    }

    public static cMsgInfoNew Dequeue()
    {
        // Queue<T>.Dequeue throws InvalidOperationException when the queue is empty, so callers
        // check Count first.
        return q.Dequeue();
    }

    public static int Count()
    {
        return q.Count;
    }
}
