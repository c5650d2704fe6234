/*
 * Writes timestamped lines to a daily log file through System.Diagnostics.Trace, and only when the
 * debug folder already exists. The caller keeps the current file name and passes it by ref. Only a
 * call with prefix "Main" replaces Trace's listeners when the date changes, so other prefixes
 * write to whatever listener is already set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace TorviRix
{
    public class Loging
    {


        /// <summary>
        /// The name is built from the local date as year-month-day, so it changes at midnight.
        /// </summary>
        static private string LogFileName()
        {
            string fileName = string.Format("{0:yyyy-MM-dd}.log", DateTime.Today);
            return fileName;
        }

        public static void SendLog(bool isError, string message, ref string _logfileName, string prefix)
        {
            string filepath = @"c:\DebugIxdalinMIP";

            if (!Directory.Exists(filepath))
                return;

            Trace.AutoFlush = true;

            //Create a unique log file for each day
            // Only the Main application switches the log file
            if (prefix == "Main" && _logfileName != LogFileName())
            {
                _logfileName = LogFileName();
                Trace.Close();
                Trace.Listeners.Clear();
                Trace.Listeners.Add(new TextWriterTraceListener(filepath + "\\" + _logfileName));
            }

            string outputString = DateTime.Now.ToLongTimeString() + "; " +prefix + "; " + message;
            if (isError)
            {
                Trace.TraceError(outputString);
                return;
            }

            Trace.TraceInformation(outputString);
        }

    }
}
