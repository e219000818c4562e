using System;
using System.IO;
using System.Diagnostics;

namespace BradeTix.Public
{
    // 信息诊断类
    public class CesDebug
    {
        // 详细日志：记录 程序运行的痕迹，保存到本地文件之中
        public static string m_sLogFilePath = @"d:\ces_log.txt"; // 日志文件的位置
        private static StreamWriter m_oTraceLog; // 文件流
        
        // 下面的是用于 函数运行时间诊断的成员 ===========================
        private enum CES_DEBUG_INFO { kInfoTrace, kInfoDebug, kInfoError }
        private static string m_sFnNameLst = ""; // 当前执行的栈的函数列表，用于函数运行时间诊断
        private static long m_lInitTimePoint = TimeCounter.GetExactNow().Ticks; // 用于函数运行时间诊断的 初始时间点
        private static long m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks; // 用于测试两个诊断点的时间差
        private static int m_iCounter = 0; // 用于辅助获得诊断点的计数，这样，可以知道当前诊断点是第几次经过。

        // 构造函数
        private CesDebug()
        {
        }
        


        // 记录调试信息

        // 调试函数的所有情况的输出，用于跟踪函数的入口和出口
        // 方便函数运行时间的测试
        public static void FnTraceIn(string fnName, bool getPrevSpan = false)
        {            
            if (!string.IsNullOrEmpty(m_sFnNameLst)) m_sFnNameLst += ".";
            m_sFnNameLst += fnName;
            Indent();
            if (getPrevSpan)
            {
                GetTimeSpanFromPrev(m_sFnNameLst + " in"); // 重置时间起点，从（与输出调试串）相同的点开始计时
            }
            else
            {
                GetTimeSpanFromInit(m_sFnNameLst + " in"); // 相对于初始时间点，针对当前函数的开始时间点，作时间测量
            }
            
        }

        public static void FnTraceOut(string fnName, bool getPrevSpan = false)
        {
            if (getPrevSpan)
            {
                GetTimeSpanFromPrev(m_sFnNameLst + " out"); // 相对于最后一个时间点，针对当前函数的出口时间点，作时间测量
            }
            else
            {
                GetTimeSpanFromInit(m_sFnNameLst + " out"); // 相对于第一个时间点，针对当前函数的出口时间点，作时间测量
            }
            Unindent();
            int iOld = m_sFnNameLst.LastIndexOf("." + fnName); // 删除末尾那个点之后的函数名称
            if (iOld < 0)
            {
                m_sFnNameLst = "";
            }
            else
            {
                m_sFnNameLst = m_sFnNameLst.Substring(0, iOld) + m_sFnNameLst.Substring(iOld + ("." + fnName).Length);
            }
        }

        public static void SetTimePoint()
        {
            SetTimePoint("");
            m_sFnNameLst = "";
        }       
        public static void SetTimePoint(string note)
        {
            m_lInitTimePoint = TimeCounter.GetExactNow().Ticks; // 年代编号，1计时为0.0001毫秒
            m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;
            Trace("设置时间起点[" + note + "] ====================");
        }

        public static decimal GetTimeSpanFromInit()
        {
            return GetTimeSpanFromInit("");
        }

        public static decimal GetTimeSpanFromInit(string note)
        {
            m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;
            decimal fMS = (decimal)(m_lPrevTimePoint - m_lInitTimePoint) / 10000;
            Trace("[" + note + "]，距离时间起点为" + fMS + "毫秒。"); // 把时间测量的结果，记录到调试日志文件中
            return fMS;
        }

        public static decimal GetTimeSpanFromPrev()
        {
            return GetTimeSpanFromPrev("");
        }
        public static decimal GetTimeSpanFromPrev(string note)
        {
            long lCurrentPoint = TimeCounter.GetExactNow().Ticks;
            decimal fMS = (decimal)(lCurrentPoint - m_lPrevTimePoint) / 10000;
            m_lPrevTimePoint = lCurrentPoint;
            Trace("[" + note + "]，距离上次询问时间为" + fMS + "毫秒。"); // 把时间测量的结果，记录到调试日志文件中
            return fMS;
        }

        // 设置计数器的初始值，可以自己使用，计数器可以自己累加，以帮助清楚地获得调试诊断点的编码
        public static int SetCounter()
        {
            return SetCounter(0);
        }
        public static int SetCounter(int num)
        {
            m_iCounter = num;
            Debug0("自定义计数器值设置为" + m_iCounter + "。", false);
            return m_iCounter;
        }
        public static int AddCounter()
        {
            return AddCounter(1);
        }
        public static int AddCounter(int num)
        {
            m_iCounter += num;
            Debug0("自定义计数器值累加到" + m_iCounter + "。", false);
            return m_iCounter;
        }


        // 详细日志
        // 开启跟踪端口。（跟踪端口，可以输出调试信息到本地文件）
        public static void BeginLog(string filePath = "c:\\1\\ces_cax_log.txt")
        {
           
            bool clearOldLog = false; 
            SetLogFile(filePath, clearOldLog);
        }

        private static TextWriterTraceListener m_oListener;

        public static void SetLogFile(string filePath, bool clearOldLog = false)
        {
            m_sLogFilePath = filePath;

            // 添加跟踪（日志）端口 ====================================================
            m_oTraceLog = new StreamWriter(filePath, !clearOldLog); //  第二个参数：clearOldLog 为 true，则清空老日志
            m_oListener = new TextWriterTraceListener(m_oTraceLog);
            System.Diagnostics.Trace.Listeners.Add(m_oListener);

            if (clearOldLog)
            {
            }
        }

        /// <summary>
        /// 停止记录日志详情
        /// </summary>
        public static void  StopTrace()
        {
            if (m_oListener != null) m_oListener.Close();
            if (m_oTraceLog != null) m_oTraceLog.Close(); 
         }

        public static void ShowLogFile()
        {
        }


        // 报告调试日志的接口

        // 输出一般信息
        public static void Trace(string msg, bool hasTime = true)
        {
            Log(CES_DEBUG_INFO.kInfoTrace, msg, hasTime);
        }

        /// <summary>
        /// 输出调试信息（详细，不要）
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="hasTime"></param>
        public static void Debug0(string msg, bool hasTime = true)
        {
        }

        // 输出错误信息
        public static void ErrorLog(string msg, bool hasTime = true)
        {
        }

        /// <summary>
        /// 函数嵌套层次跟踪（当前不做缩进）
        /// </summary>
        public static void Indent()
        {
        }

        public static void Unindent()
        {
        }
         


        // ============================================================================

        private static void Log(CES_DEBUG_INFO infoType, string msg, bool hasTime = true)
        {
            // 保存到文件
            LogToFile(infoType, msg, hasTime);
        }

        private static void LogToFile(CES_DEBUG_INFO infoType, string msg, bool hasTime = true)
        {
            // 增加时间
            string sTimeNote = "";
            if (hasTime)
            {
                sTimeNote += System.DateTime.Now.ToString();
                if (infoType == CES_DEBUG_INFO.kInfoTrace)
                {
                    sTimeNote += " (trace): ";
                }
                else if (infoType == CES_DEBUG_INFO.kInfoDebug)
                {
                    sTimeNote += " (debug): ";
                }
                else if (infoType == CES_DEBUG_INFO.kInfoError)
                {
                    sTimeNote += " (error): ";
                }
                else
                {
                    sTimeNote += " (other): ";
                }
            }
            msg = sTimeNote + msg;

            // 保存到日志
            if (infoType == CES_DEBUG_INFO.kInfoDebug)
            {
                // 调试信息仅在编译调试程序的时候有用
#if DEBUG 
                Debug.WriteLine(msg);
#endif
            }
            else
            {
                System.Diagnostics.Trace.Write(msg);
            }

        }

        private static string Read(string filePath)
        {
            return "";
        }
        //============================================
        /// <summary>
        /// UnitTest_DEBUG 只用于 单元测试的时候，输出调试信息到文件
        /// </summary>
        /// <param name="s"></param>
        /// <param name="fileName"></param>
        /// <param name="hasNow"></param>
        /// <param name="pre"></param>
        public static void UnitTest_DEBUG(string s = "", string fileName = "ces_cax_log.txt", bool hasNow = true, string pre = "")
        {
            StreamWriter sw = null;
            try
            {

                string fileLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", fileName);
                if (!Directory.Exists(Path.GetDirectoryName(fileLog)))
                {
                    // 不存在 log 文件夹则不记录
                    return;
                }
                sw = new StreamWriter(fileLog, true);//日志
                sw.WriteLine((hasNow ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") : " ") + pre + " " + s);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
                catch
                {

                }
            }
        }

        private static void GCClear()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public static void UnitTest_TimeStart()
        {
            m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;
        }

        public static void UnitTest_TimeEnd(string name = "")
        {
            long timerTemp = TimeCounter.GetExactNow().Ticks;
            decimal interval = (decimal)(timerTemp - m_lPrevTimePoint) / 10000;
            m_lPrevTimePoint = timerTemp;
            UnitTest_DEBUG(string.Format("{0} 花费 {1:0.000} 秒", name, interval / 1000));
        }
  
    }
   

    // Clock of the timing diagnostics: the start time advanced by a Stopwatch, finer than DateTime.Now.
    public static class TimeCounter
    {
        private static readonly DateTime m_dtStart = DateTime.Now;
        private static readonly Stopwatch m_oWatch = Stopwatch.StartNew();

        public static DateTime GetExactNow() { return m_dtStart.AddTicks(m_oWatch.Elapsed.Ticks); }
    }
}
