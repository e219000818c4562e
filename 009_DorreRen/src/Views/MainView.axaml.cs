/*
 * Hosts the main window, bound to a MainViewModel given this window, and a static helper that
 * compares two log files. The helper checks byte lengths first and may skip reading content when a
 * size limit is set. Otherwise it reads every line of both files and pairs equal lines regardless
 * of order.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ESBasic.Loger;
using DorreRen.Commands.CommonCommands;
using DorreRen.Tools;
using DorreRen.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace DorreRen.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            this.DataContext = new MainViewModel(this);
        }


        /// <summary>
        /// 比较两个文件
        /// </summary>
        /// <param name="fileName1">文件1</param>
        /// <param name="fileName2">文件2</param>
        /// <param name="maxLen">缓存每个文本读长度</param>
        /// <returns>True为文件相同;False为文件1和文件2存在差异</returns>
        public static Boolean EqualsForLog(String fileName1, String fileName2,long maxLen)
        {
            System.IO.FileInfo fileInfo1 = new System.IO.FileInfo(fileName1);
            System.IO.FileInfo fileInfo2 = new System.IO.FileInfo(fileName2);
            //先比较长度  
            if (fileInfo1.Length != fileInfo2.Length)
            {
                return false;
            }
            else if ( maxLen >0 && maxLen < fileInfo1.Length)
            {
                // A positive maxLen below the common length reports the files equal without
                // reading them: maxLen 1000 with two 5000-byte files returns true.
                return true;
            }

            List<string> logDo1 = new List<string>();
            List<string> logDo2 = new List<string>();
            string strLine;

            //然后比较内容  
            var sopDo1 = ParseLog.GetStream(fileName1);
            // Every stream ParseLog.GetStream yields is decoded as GB2312, and its lines are
            // appended to one list per file.
            foreach (var sop1 in sopDo1)
            {
                StreamReader sr = new StreamReader(sop1, Encoding.GetEncoding("GB2312"));
                while ((strLine = sr.ReadLine()) != null)
                {
                    logDo1.Add(strLine);
                }
                sr.Close();
            }

            sopDo1 = ParseLog.GetStream(fileName2);
            foreach (var sop1 in sopDo1)
            {
                StreamReader sr = new StreamReader(sop1, Encoding.GetEncoding("GB2312"));
                while ((strLine = sr.ReadLine()) != null)
                {
                    logDo2.Add(strLine);
                }
                sr.Close();
            }

            for (Int32 i = 0; i < logDo1.Count; ++i)
            {
                strLine = logDo1[i];
                for (Int32 j = 0; j < logDo2.Count; ++j)
                {
                    if (strLine == logDo2[j])
                    {
                        // A match removes both lines and steps i back, so the line shifted into
                        // slot i is checked next; ["b","a"] against ["a","b"] empties both lists.
                        logDo1.RemoveAt(i);
                        logDo2.RemoveAt(j);
                        --i; --j; break;
                    }
                }
            }


            // Both lists end empty only when every line has a partner; duplicates count, so
            // ["a","a"] against ["a","b"] returns false.
            if (logDo1.Count == logDo2.Count && logDo2.Count == 0)//两个文件相同
            {
                return true;
            }
            else
            {
                return false;
            }

        }
    }
}
