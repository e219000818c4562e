/*
 * Starts and stops the message service: Start opens the log file, then creates and starts a
 * cImAgent, and Dispose stops the agent and closes the log. A failed Start calls Dispose itself,
 * so the log is closed and any agent already created is disposed.
 */
using System;

public class ImService : IImService
{
    cImAgent oIm;

    /// <summary>
    /// 启动服务
    /// </summary>
    public bool Start()
    {
        try
        {
            string fileName = "ES_Im_Server.log";
            // The log is opened first so that messages from agent start-up are recorded.
            modLogFile.OpenLogFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));

            modLogFile.WriteLog_("正在启动消息服务...");
            this.oIm = new cImAgent();
            this.oIm.Start();
            modLogFile.WriteLog_("消息服务启动完成！");
            return true;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("消息服务启动失败：" + ex.Message);
            this.Dispose();
            return false;
        }
    }

    /// <summary>
    /// 停止服务
    /// </summary>
    public void Dispose()
    {
        try
        {
            modLogFile.WriteLog_("正在停止消息服务...");
            if (this.oIm != null)
            {
                this.oIm.Dispose();
            }

            modLogFile.WriteLog_("消息服务停止完成！");
            return;
        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("消息服务停止失败：" + ex.Message);
            return;
        }
        finally
        {
            // Runs even after a failure. Later WriteLog_ calls are dropped until the log is opened
            // again.
            modLogFile.CloseLogFile();
        }
    }
}
