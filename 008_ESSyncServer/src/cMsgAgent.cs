/*
 * Answers client requests received over TCP. The constructor first asks ESSync whether sync is
 * enabled and stops the ES_Sync_Server service if it is not. It then gets the listening port,
 * starts the cSocket listener and launches a background thread that drains modMQ. Each dequeued
 * SyncMsg is handled according to its Op using the one shared oESSync. The same object, with Err
 * or the DistServer details filled in, is sent back to the client at its Addr. Messages with an
 * unhandled Op get no reply.
 */
using ESSync;
using System;
using System.Net.Sockets;
using System.Threading;
using DorreRen.Public;

public class cMsgAgent
{
    cSocket m_oSocket;
    int m_iImPort;
    /// <summary>
    /// Shared by UseSync, GetListenPort and both handlers. It is set to null after a failure so the
    /// next attempt builds a new instance.
    /// </summary>
    ESSync.ESSync oESSync;

    #region 构造/释放/常规
    public cMsgAgent()
    {

        if (!UseSync())
        {
            modLogFile.WriteLog_("没有开启同步的应用，停止同步服务。");
            DorreRen.Public.Service.Stop("ES_Sync_Server");
            return;
        }

        GetListenPort();
        // If every attempt threw, m_iImPort keeps its default of 0. Setup then stops with no
        // listener and no worker thread.
        if (m_iImPort == 0)
        {
            modLogFile.WriteLog_("未获取到监听端口");
            return;
        }
        CreateSocketListen();
        Thread t = new Thread(DealRecMsg);
        t.IsBackground = true;
        t.Start();


    }

    void GetListenPort()
    {
        // Up to 30 attempts 3 seconds apart, so the constructor can block for about 90 seconds.
        int errcnt = 0;
        while (errcnt < 30)
        {
            try
            {
                if (oESSync == null)
                {
                    oESSync = new ESSync.ESSync();
                }

                m_iImPort = oESSync.GetListenPort();

                if (m_iImPort > 0)
                {
                    break;
                }
                else
                {
                    errcnt++;
                    modLogFile.WriteLog_("获取监听端口失败, 继续尝试获取...");
                    System.Threading.Thread.Sleep(3000);
                }

            }
            catch (Exception ex)
            {
                errcnt++;
                modLogFile.WriteLog_("获取监听端口失败：" + ex.Message + ",继续尝试获取...");
                System.Threading.Thread.Sleep(3000);
                oESSync = null;
            }
        }
    }

    bool UseSync()
    {
        try
        {
            if (oESSync == null)
            {
                oESSync = new ESSync.ESSync();
            }



            return oESSync.UseSync();
        }
        catch (Exception e)
        {
            modLogFile.WriteLog_("获取同步开启状态失败：" + e.Message);
            // Any error here counts as sync being off, which makes the constructor stop the
            // service.
            return false;
        }

    }

    public void Dispose()
    {
        if (m_oSocket != null)
        {
            m_oSocket.Dispose();
        }
    }
    #endregion

    #region 内部：
    #region 消息监听
    void CreateSocketListen()
    {
        m_oSocket = new cSocket();
        m_oSocket.Init(m_iImPort);
    }

    void DealRecMsg()
    {
        // Runs on a background thread for the life of the process. Messages from all clients are
        // handled one at a time, in arrival order.
        while (true)
        {
            if (modMQ.Count() == 0)
            {
                // Polled well within the one second a subscriber waits for its answer (SyncHelper.NotifyMainServer).
                Thread.Sleep(100);
            }
            else
            {
                SyncMsg m = modMQ.Dequeue();
                switch (m.Op)
                {
                    case CESEnum_Syncop.esopRegist:
                        _DealSendMsg_Regist(m);
                        break;
                    case CESEnum_Syncop.esopChangeServerName:
                        _DealSendMsg_ChangeServerName(m);
                        break;
                    default:
                        break;
                }
            }
        }
    }
    void _DealSendMsg_Regist(SyncMsg m)
    {
        string distServerName = "";
        string distServerIp = "";
        string winLogin = "";
        string winPwd = "";
        string rootPath = "";
        int distSereverPort = 0;

        // On registration failure Err takes ESSync's ErrDesc and the DistServer fields stay empty,
        // but a reply is still sent.
        if (!oESSync.RegistSubServer(m.SubServerName, m.Db))
        {
            m.Err = oESSync.ErrDesc;
        }
        else
        {
            try
            {
                oESSync.GetDistServerMsg( m.Db, ref distServerName, ref distServerIp, ref distSereverPort, ref winLogin, ref winPwd, ref rootPath);
            }
            catch (Exception ex)
            {
                // A failure here still produces a reply, carrying Err and whatever the ref
                // variables held.
                m.Err = "Error in GetDistServerMsg:" + ex.Message;
            }
        }
        m.DistServer.DistServerName = distServerName;
        m.DistServer.DistServerIp = distServerIp;
        m.DistServer.DistServerPort = distSereverPort;
        m.DistServer.WinLogin = winLogin;
        m.DistServer.WinPwd = winPwd;
        m.DistServer.RootPath = rootPath;

        // Addr must equal the key cSocket stored when it accepted the connection; otherwise the
        // send is logged as a lost connection.
        m_oSocket.SendMsg2Client(m.Addr(), m.ToXml());
    }

    void _DealSendMsg_ChangeServerName(SyncMsg m)
    {
        // The reply echoes the request fields, with Err set only on failure.
        if (!oESSync.ChangeServerName(m.SubServerName, m.SubServerNo))
        {
            m.Err = oESSync.ErrDesc;
        }


        m_oSocket.SendMsg2Client(m.Addr(), m.ToXml());
    }

    #endregion
    #endregion


}
