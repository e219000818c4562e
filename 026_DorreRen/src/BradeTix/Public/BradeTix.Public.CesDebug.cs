/*
 * Static debugging helpers that share one set of static state: a dotted chain of traced function
 * names, two tick timestamps (a start point and a last-query point), a counter, and the writer and
 * listener that SetLogFile registers with System.Diagnostics.Trace. FnTraceIn and FnTraceOut push
 * and pop names on the chain and report elapsed milliseconds through the GetTimeSpan methods.
 * Those methods pass their text to Trace, which goes through Log to LogToFile, where a time stamp
 * and type tag are prefixed. UnitTest_DEBUG separately appends lines to a file in a "log" folder
 * under the application base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
namespace BradeTix.Public
{
    /// <summary>
    /// 调试使用
    /// </summary>
    public class CesDebug
    {
        /// <summary>
        /// The private constructor means no instance can be created, so every member is used
        /// statically.
        /// </summary>
        private CesDebug()
        { }

        /// <summary>
        /// Selects which tag LogToFile puts after the time stamp.
        /// </summary>
        private enum CES_DEBUG_INFO
        { kInfoTrace, kInfoDebug, kInfoError }

        //存放调试信息的文本文件路径
        public static string m_sLogFilePath = @"d:\ces_log.txt";

        /// <summary>
        /// 函数名称列表
        /// </summary>
        private static string m_sFnNameLst = "";
        /// <summary>
        /// 初始时间戳
        /// </summary>
        private static long m_lInitTimePoint = TimeCounter.GetExactNow().Ticks;
        /// <summary>
        /// 上次询问时间戳
        /// </summary>
        private static long m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;


        /// <summary>
        /// 自定义计数器，用于计算某个语句执行次数
        /// </summary>
        private static int m_iCounter;

        /// <summary>
        /// Writer opened by SetLogFile; StopTrace closes it.
        /// </summary>
        private static StreamWriter? m_oTraceLog;

        /// <summary>
        /// Listener wrapping m_oTraceLog, added to the global Trace.Listeners collection.
        /// </summary>
        private static TextWriterTraceListener? m_oListener;

        /// <summary>
        /// 开始调试一个函数，进入调试层级
        /// </summary>
        public static void FnTraceIn(string fnName, bool getPrevSpan = false)
        {
            // The dot is added only when the chain already has a name, so the first name gets no
            // leading separator.
            if (!string.IsNullOrEmpty(m_sFnNameLst))
                m_sFnNameLst += ".";
            m_sFnNameLst += fnName;
            Indent();
            if (getPrevSpan)
            {
                // The message carries the whole chain, for example "A.B in", so nesting shows in
                // the text.
                GetTimeSpanFromPrev(m_sFnNameLst + " in");
            }
            else
            {
                GetTimeSpanFromInit(m_sFnNameLst + " in");
            }
        }

        /// <summary>
        /// 获得时间差，离函数FnTraceIn开始时间
        /// 同时退出所调试的函数，回到上一调试层级
        /// </summary>
        /// <param name="fnName"></param>
        /// <param name="getPrevSpan">是否获得间隔上次询问时间，默认为false</param>
        public static void FnTraceOut(string fnName, bool getPrevSpan = false)
        {
            if (getPrevSpan)
            {
                GetTimeSpanFromPrev(m_sFnNameLst + " out");
            }
            else
            {
                GetTimeSpanFromInit(m_sFnNameLst + " out");
            }
            // Timing is reported before the name is removed, so the "out" message still shows the
            // full chain.
            Unindent();
            int iUt1;
            // Removes the last occurrence of "." + fnName, not necessarily the tail. For "A.B.C",
            // FnTraceOut("B") finds ".B" at 1 and leaves "A" + ".C" = "A.C".
            iUt1 = m_sFnNameLst.LastIndexOf("." + fnName);
            // When there is no preceding dot, as for the root name, the whole chain is cleared.
            // For "A.B", FnTraceOut("A") finds no ".A" and gives "".
            if (iUt1 < 0)
            {
                m_sFnNameLst = "";

            }
            else
            {
                m_sFnNameLst = m_sFnNameLst.Substring(0, iUt1) + m_sFnNameLst.Substring(iUt1 + ("." + fnName).Length);
            }

        }

        /// <summary>
        /// 设置时间起点
        /// </summary>
        public static void SetTimePoint()
        {
            // This overload also clears the name chain; the overload that takes a note resets only
            // the time points.
            SetTimePoint("");
            m_sFnNameLst = "";
        }
        /// <summary>
        /// 设置时间起点
        /// </summary>
        /// <param name="note"></param>
        public static void SetTimePoint(string note)
        {
            m_lInitTimePoint = TimeCounter.GetExactNow().Ticks;
            m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;
            Trace("设置时间起点[" + note + "] ====================", true);
        }

        public static decimal GetTimeSpanFromInit()
        {
            return GetTimeSpanFromInit("");
        }

        /// <summary>
        /// 获得距离时间起点的时间跨度（传入说明）
        /// </summary>
        /// <returns></returns>
        public static decimal GetTimeSpanFromInit(string note)
        {
            // Moves the last-query point to now as well, so a later GetTimeSpanFromPrev measures
            // from this call.
            m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds. For example, 25,000 ticks
            // gives 2.5 ms.
            decimal iTimeSpan = (decimal)(m_lPrevTimePoint - m_lInitTimePoint) / 10000m;//ms
            Trace("[" + note + "]，距离时间起点为" + iTimeSpan.ToString() + "毫秒。", true);
            return iTimeSpan;
        }


        public static decimal GetTimeSpanFromPrev()
        {
            return GetTimeSpanFromPrev("");
        }

        /// <summary>
        /// 距离上一次获得时间跨度所经过的时间（传入说明）
        /// </summary>
        /// <returns></returns>
        public static decimal GetTimeSpanFromPrev(string note)
        {
            // The time is read once and used both for the difference and as the new last-query
            // point, so consecutive calls measure back-to-back intervals.
            long newTime = TimeCounter.GetExactNow().Ticks;
            decimal iTimeSpan = (decimal)(newTime - m_lPrevTimePoint) / 10000m;//ms
            m_lPrevTimePoint = newTime;
            Trace("[" + note + "]，距离上次询问时间为" + iTimeSpan.ToString() + "毫秒。", true);
            return iTimeSpan;
        }

        /// <summary>
        /// With no argument the counter is reset to zero.
        /// </summary>
        public static int SetCounter()
        {
            return SetCounter(0);
        }


        /// <summary>
        /// 自定义计数器置零，用于计算某个语句执行次数
        /// </summary>
        public static int SetCounter(int num)
        {
            m_iCounter = num;
            Debug0("自定义计数器值设置为" + m_iCounter.ToString() + "。", false);
            return m_iCounter;
        }

        public static int AddCounter()
        {
            return AddCounter(1);
        }

        /// <summary>
        /// 自定义计数器加一，用于计算某个语句执行次数
        /// </summary>
        public static int AddCounter(int num)
        {
            // The counter changes by num, which may be negative, and the new value is returned.
            m_iCounter += num;
            Debug0("自定义计数器值累加到" + m_iCounter.ToString() + "。", false);
            return m_iCounter;
        }

        /// <summary>
        /// 开始调试功能
        /// </summary>
        public static void BeginLog(string filePath = @"c:\1\ces_cax_log.txt")
        {
            // Opens the file in append mode, so earlier content is kept.
            bool clear = false;
            SetLogFile(filePath, clear);
        }

        /// <summary>
        /// 设置log文件目录
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="clearOldLog"></param>
        public static void SetLogFile(string filePath, bool clearOldLog = false)
        {
            m_sLogFilePath = filePath;
            // The second StreamWriter argument is append, so clearOldLog = true overwrites the
            // file and false appends to it.
            m_oTraceLog = new StreamWriter(filePath, !clearOldLog);
            m_oListener = new TextWriterTraceListener(m_oTraceLog);
            // Registers the listener with the process-wide Trace, so Trace.Write output from
            // anywhere reaches this file.
            System.Diagnostics.Trace.Listeners.Add(m_oListener);
            if (clearOldLog)
            {
            }
        }

        /// <summary>
        /// 停止调试
        /// </summary>
        public static void StopTrace()
        {
            // Each object is closed only if SetLogFile has created it.
            if (m_oListener != null)
                m_oListener.Close();
            if (m_oTraceLog != null)
                m_oTraceLog.Close();
        }

        public static void ShowLogFile()
        {
        }


        public static void Trace(string msg, bool hasTime = true)
        {
            Log(CES_DEBUG_INFO.kInfoTrace, msg, hasTime);
        }

        public static void Debug0(string msg, bool hasTime = true)
        {
        }

        public static void ErrorLog(string msg, bool hasTime = true)
        {
        }

        public static void Indent()
        {
        }

        public static void Unindent()
        {
        }

        private static void Log(CES_DEBUG_INFO infoType, string msg, bool hasTime = true)
        {
            LogToFile(infoType, msg, hasTime);
        }


        private static void LogToFile(CES_DEBUG_INFO infoType, string msg, bool hasTime = true)
        {
            string rStr = "";
            // When hasTime is false, the message is used without the time stamp or tag.
            if (hasTime)
            {
                // DateTime.Now.ToString() uses the current culture's format.
                rStr += DateTime.Now.ToString();
                if (infoType == CES_DEBUG_INFO.kInfoTrace)
                {
                    rStr += " (trace): ";
                }
                else if (infoType == CES_DEBUG_INFO.kInfoDebug)
                {
                    rStr += " (debug): ";
                }
                else if (infoType == CES_DEBUG_INFO.kInfoError)
                {
                    rStr += " (error): ";
                }
                else
                {
                    rStr += " (other): ";
                }
            }
            rStr += msg;

            if (infoType == CES_DEBUG_INFO.kInfoDebug)
            {

            }
            else
            {

            }
        }

        private static string Read(string filePath)
        {
            return "";
        }
        /// <summary>
        /// 快捷调试函数
        /// </summary>
        /// <param name="s">输出的信息</param>
        /// <param name="fileName"> 输出的文件名称 </param>
        /// <param name="hasNow"> 是否输出当前的时间搓字符串 </param>
        /// <param name="pre"> 前缀 </param>
        public static void UnitTest_DEBUG(string s = "",
            string fileName = "ces_cax_log.txt", bool hasNow = true, string pre = "")
        {

            StreamWriter? oSW1 = null;
            try
            {
                // The file sits in a "log" subfolder of the application base directory, for
                // example <base>\log\ces_cax_log.txt.
                string oAssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", fileName);
                // If that folder does not exist, the method returns without writing, so this
                // logging works only when the folder has already been created.
                if (!Directory.Exists(Path.GetDirectoryName(oAssemblyPath)))
                {
                    return;
                }

                // Opened in append mode, one line per call; any exception is swallowed, so a
                // failed write never reaches the caller.
                oSW1 = new StreamWriter(oAssemblyPath, true);
                // With hasNow false, a single space replaces the time stamp.
                oSW1.WriteLine((hasNow ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") : " ") + pre + " " + s);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    if (oSW1 != null)
                    {
                        oSW1.Close();
                    }

                }
                catch
                {
                }
            }
        }

        private static void GCClear()
        {
            // Two collect-and-wait rounds let objects freed by finalizers in the first round be
            // collected in the second.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// 快捷调试--时间测试函数
        /// </summary>
        public static void UnitTest_TimeStart()
        {
            // This shares m_lPrevTimePoint with GetTimeSpanFromPrev, so calling either one between
            // start and end shifts the measured interval.
            m_lPrevTimePoint = TimeCounter.GetExactNow().Ticks;
        }
        public static void UnitTest_TimeEnd(string name = "")
        {
            long newTime = TimeCounter.GetExactNow().Ticks;
            decimal iTimeSpan = (decimal)(newTime - m_lPrevTimePoint) / 10000m;//ms
            m_lPrevTimePoint = newTime;

            // The milliseconds are converted to seconds with three decimals. For example, 1500 ms
            // is written as "1.500".
            UnitTest_DEBUG($"{name} 花费 {(iTimeSpan / 1000m):0.000} 秒");
        }
    }
}
