/*
 * Manages the sync agent's lifetime. Start opens an appending log next to the executable, builds
 * and starts a cSyncAgent, and returns whether that worked. Dispose stops the agent and closes the
 * log last, in finally, so its own shutdown messages still reach the file.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class SyncService : ISyncService
{
    cSyncAgent oSync;
    public bool Start()
    {
        try
        {
            modLogFile.OpenLogFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ES_Sync_Server.log"));
            modLogFile.WriteLog_("正在启动同步服务...");

            oSync = new cSyncAgent();
            oSync.Start();

            modLogFile.WriteLog_("同步服务启动完成！");

            return true;

        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("同步服务启动失败：" + ex.Message);
            // A failed start runs the full shutdown path, which also closes the log opened above.
            Dispose();
            return false;
        }
    }


    public void Dispose()
    {
        try
        {
            modLogFile.WriteLog_("正在停止同步服务...");

            if (oSync != null)
            {
                oSync.Dispose();
            }

            modLogFile.WriteLog_("同步服务停止完成！");
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("同步服务停止失败：" + ex.Message);
        }
        finally
        {
            modLogFile.CloseLogFile();
        }

    }

}
