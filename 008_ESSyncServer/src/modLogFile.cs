/*
 * Keeps one process-wide UTF-8 log writer that appends timestamped lines and flushes each one.
 * OpenLogFile does nothing if a writer is already open. WriteLog_ drops messages while none is
 * open, and CloseLogFile resets the writer so it can be opened again.
 */
using System;
using System.IO;
using System.Text;

public class modLogFile
{

    static System.IO.StreamWriter m_oLogFile;

    public static void OpenLogFile(string logFile)
    {
        if (m_oLogFile == null)
        {
            m_oLogFile = new System.IO.StreamWriter(logFile, true, Encoding.UTF8);
            m_oLogFile.AutoFlush = true;
        }
    }

    public static void CloseLogFile()
    {
        if (m_oLogFile != null)
        {
            m_oLogFile.Close();
            m_oLogFile.Dispose();
            m_oLogFile = null;
        }
    }

    public static void WriteLog_(string msg)
    {
        if (m_oLogFile != null)
        {
            m_oLogFile.WriteLine(System.DateTime.Now.ToString() + " " + msg);
        }
    }

}
