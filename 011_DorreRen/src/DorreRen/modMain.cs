/*
 * Prints a message to the console through showMsg, but only when isConsoleMode has been set to
 * true; otherwise the message is dropped.
 */
using System;
using System.Net;
using static System.Net.WebRequestMethods;

namespace DorreRen
{
    static class modMain
    {
        public static bool isConsoleMode = false;

		public static void showMsg(string msg)
        {
            if (isConsoleMode)
            {
                System.Console.WriteLine(msg);
            }
        }
    }
}
