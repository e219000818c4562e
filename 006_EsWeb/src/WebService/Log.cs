/*
 * File logger. Each log call takes a process-wide lock, opens the log file (creating it and its
 * folder when needed), appends one timestamped line and closes it again, so no handle stays open
 * between calls. With no path set, the first call picks log/Log_yyyyMMdd.txt under the app base
 * directory and keeps it for the instance's lifetime. Errors while writing are swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace EsWeb.WebService
{
    public class Log
    {
        private string m_sLogFile;
        /// <summary>
        /// Created lazily by Instance() on first request.
        /// </summary>
        private static Log m_oInstance;
        private StreamWriter m_oWriter;
        private FileStream m_oFileStream;
        /// <summary>
        /// Static, so writes from every instance are serialized, not just writes from one.
        /// </summary>
        private static readonly object m_oLock = new object();
        //  Default fn
        public Log()
        {

        }
        //  Shared instance
        public static Log Instance()
        {
            if (m_oInstance == null)
            {
                m_oInstance = new Log();
            }

            return m_oInstance;
        }

        //  ctor with path
        public Log(string fileName)
        {
            this.SetLogPath(fileName);
        }

        //  Retrieve log file path
        public string Path
        {
            get
            {
                return m_sLogFile;
            }
        }

        //  Retrieve log file name
        public string FileName
        {
            get
            {
                return System.IO.Path.GetFileName(this.m_sLogFile);
            }
        }

        //  Set log file path
        public void SetLogPath(string path)
        {
            // Creates the parent folder at once, so a folder that cannot be created fails here
            // rather than at a write.
            m_sLogFile = path;
            CreateDirectory(m_sLogFile);
        }

        //  Log Main routing
        public void log(string info)
        {
            lock (m_oLock)
            {
            try
            {
                if (m_sLogFile == null)
                {
                    //  set to default
                    this.SetLogPath(AppDomain.CurrentDomain.BaseDirectory + "/log/Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                }
                FileInfo oFileInfo = new FileInfo(m_sLogFile);
                if (!oFileInfo.Exists)
                {
                    //log file doesn't exist yet, so create it
                    m_oFileStream = oFileInfo.Create();
                    m_oWriter = new StreamWriter(m_oFileStream);
                }
                else
                {
                    //log file already exists, so open it for appending
                    m_oFileStream = oFileInfo.Open(FileMode.Append, FileAccess.Write);
                    m_oWriter = new StreamWriter(m_oFileStream);
                }
                m_oWriter.WriteLine(DateTime.Now.ToString() + ": " + info);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs after failures too. Closing the writer and the stream releases the file for
                // the next call.
                if (m_oWriter != null)
                {
                    m_oWriter.Close();
                    m_oWriter.Dispose();
                    m_oFileStream.Close();
                    m_oFileStream.Dispose();
                }
            }
            }
        }

        /// <summary>
        /// 采用和存储过程同样的检查日志路径操作
        /// </summary>
        /// <param name="infoPath"></param>
        public void CreateDirectory(string infoPath)
        {
            DirectoryInfo oDirInfo = Directory.GetParent(infoPath);
            if (!oDirInfo.Exists)
            {
                oDirInfo.Create();
            }
        }

        //  Log Main routing by params
        public void LogParams(ParameterInfo[] arrParam, params object[] args)
        {
            string keys = "";
            int index = 0;
            foreach (var item in arrParam)
            {
                keys += item.Name + "={" + index + "},";
                index++;
            }
            var msg = string.Format(keys, args);
            this.log(msg);
        }
    }

}
