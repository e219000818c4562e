/*
 * Appends timestamped lines to a daily text file under the app's content root. Each log call
 * rebuilds the path, creates the folder and file if needed, opens the file for append, writes one
 * line and closes it in finally. All of this runs under a static lock shared by every Log
 * instance, and failures are swallowed. Instance() hands out one lazily created instance.
 * SetLogPath and the path constructor only make sure a folder exists, because log recomputes the
 * path each time.
 */
using System;
using System.Web;
using ESBasic;
using System.IO;
using System.Reflection;

namespace EsWeb.Models
{
    public class Log
    {
        private string m_sLogFile;
        private StreamWriter m_oWriter;
        private FileStream m_oFileStream;

        private static Log m_oInstance = null;
        private static readonly object m_oLock = new object();

        public Log()
        {
        }

        public static Log Instance()
        {
            if (m_oInstance == null)
            {
                m_oInstance = new Log();
            }
            return m_oInstance;
        }


        public Log(string fileName)
        {
            SetLogPath(fileName);
        }

        public void SetLogPath(string path)
        {
            m_sLogFile = path;
            CreateDirectory(m_sLogFile);
        }

        // 记日志
        public void log(string info)
        {
            lock (m_oLock)
            {
            try
            {
                // The name is Log_ plus the current date as yyyyMMdd, so entries roll into a new
                // file each day.
                m_sLogFile = Path.Combine(App.ContentRootPath, "log", "Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

                FileInfo file = new FileInfo(m_sLogFile);

                if (!file.Exists)
                {
                    if(!Directory.Exists(Path.GetDirectoryName(m_sLogFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(m_sLogFile));
                    }

                    m_oFileStream = file.Create();
                    m_oWriter = new StreamWriter(m_oFileStream);
                }
                else
                {
                    m_oFileStream = file.Open(FileMode.Append, FileAccess.Write);
                    m_oWriter = new StreamWriter(m_oFileStream);
                }

                m_oWriter.WriteLine(DateTime.Now.ToString() + ": " + info);
            }
            catch (Exception)
            {
                // The error is dropped; the caller never learns that the line was not written.
                return;
            }
            finally
            {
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

        public void CreateDirectory(string infoPath)
        {
            // Creates the parent folder of the given file path, not a folder named by the path
            // itself.
            DirectoryInfo info = Directory.GetParent(infoPath);
            if (!info.Exists)
            {
                info.Create();
            }
        }


        /// <summary>
        /// Builds name={0},name={1},... from the parameter names and fills it from args. With
        /// parameters a and b and args 1 and 2, it logs a=1,b=2, keeping the trailing comma.
        /// </summary>
        public void LogParams(ParameterInfo[] arrParam, params object[] args)
        {
            string format = "";
            int row = 0;
            foreach (ParameterInfo oP in arrParam)
            {
                format += oP.Name + "={" + row.ToString() + "},";
                row++;
            }

            log(string.Format(format, args));
        }

    }
}
