/*
 * Runs two periodic jobs against one ESSync instance. The constructor creates that instance with
 * retries. Only if that succeeds does it start two background loops that each wake every 60
 * seconds: one runs the schedule and may stop the service, the other refreshes sync information.
 * If creation fails, neither loop starts.
 */
using ESSync;
using System;
using System.Net.Sockets;
using System.Threading;

public class cScheAgent
{
    private ESSync.ESSync oESSync;
    #region 构造/释放
    public cScheAgent()
    {
        
        if (!NewESSync())
        {
            modLogFile.WriteLog_("创建同步调度失败");
            return;
        }

        

        #region 同步调度线程
        {
            Thread t = new Thread(Exec);
            t.IsBackground = true;
            t.Start();
        }
        #endregion

        #region 刷新同步信息
        {
            Thread t = new Thread(RefreshSyncInfo);
            t.IsBackground = true;
            t.Start();
        }
        #endregion
    }


    bool NewESSync()
    {
        int errcnt = 0;
        // Up to 30 attempts 3 seconds apart. A non-empty ErrDesc right after construction counts
        // as a failure and is retried like an exception.
        while (errcnt < 30)
        {
            try
            {
                if (oESSync == null)
                {
                    oESSync = new ESSync.ESSync();
                    if (!string.IsNullOrEmpty(oESSync.ErrDesc))
                    {
                        throw new Exception(oESSync.ErrDesc);
                    }
                    return true;
                }

            }
            catch (Exception ex)
            {
                errcnt++;
                modLogFile.WriteLog_("创建数据库连接失败：" + ex.Message + ",继续尝试连接...");
                System.Threading.Thread.Sleep(3000);
                oESSync = null;
            }

        }

        return false;


    }

    public void Dispose()
    {
        
    }
    #endregion

    #region 同步调度
    void Exec()
    {
        while (true)
        {
            Thread.Sleep(60000);
            if (!oESSync.ExecSche())
            {
                modLogFile.WriteLog_(oESSync.ErrDesc);
                // Only this exact ErrDesc text stops the service. Any other failure is logged and
                // tried again a minute later.
                if (oESSync.ErrDesc == "Can't use sync server.")
                {
                    modLogFile.WriteLog_("此套餐不支持，停止同步服务.");
                    DorreRen.Public.Service.Stop("ES_Sync_Server");
                }
            }
        }

    }
    #endregion

    #region 刷新同步信息
    void RefreshSyncInfo()
    {
        while (true)
        {
            Thread.Sleep(60000);
            if (!oESSync.RefreshSyncInfo())
            {
                // Errors whose text contains (10061) are retried each minute without being logged.
                if (!oESSync.ErrDesc.Contains("(10061)"))
                {
                    modLogFile.WriteLog_(oESSync.ErrDesc);
                }
            }
        }
    }
    #endregion

}
