/*
 * Appends diagnostic entries to a text log beside the executable and builds the notice and header
 * text written into it. Each log call rebuilds logPath and writes a start notice only when the
 * file did not exist before the call. It then writes an optional timestamped header, the message,
 * the OS version from SystemInfo.ExecInfo and an optional stack trace, each followed by a blank
 * line. Write failures are shown in a message box rather than thrown to the caller.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace ErrorLog
{
    public static class ErrorLogger
    {
        public static readonly DateTime assemblyCreationDate;
        public static String logFileName = "sample.elog.txt";
        public static String logPath;

        public static void log(String msg, bool hdr, bool trace)
        {
            String appPath = Path.GetDirectoryName(Application.ExecutablePath);
            char slash = Path.DirectorySeparatorChar;
            // logPath is reassigned on every call, so a changed logFileName takes effect from the
            // next entry.
            logPath = appPath + slash + logFileName;
            try
            {
                // This is read before AppendText, which creates a missing file, so the value is
                // true when the file already existed.
                bool isNewFile = File.Exists(logPath);
                using (StreamWriter w = File.AppendText(logPath))
                {
                    // This runs only for a file that was absent before this call, so the start
                    // notice heads the file once.
                    if (!isNewFile)
                    {
                        w.WriteLine(msgPlea());
                        w.WriteLine();
                    }
                    if (hdr)
                    {
                        w.WriteLine(msgHdr());
                        w.WriteLine();
                    }
                    w.WriteLine("msg: " + msg);
                    w.WriteLine();
                    w.WriteLine(SystemInfo.ExecInfo.osVersion());
                    w.WriteLine();
                    if (trace)
                    {
                        // Passing true asks for file names and line numbers, which appear only
                        // where debug symbols are available.
                        StackTrace st = new StackTrace(true);
                        w.WriteLine(st.ToString());
                        w.WriteLine();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("cannot write to logFile " + ex.Message);
            }
        }

        private static String msgPlea()
        {
            return "Error Log started " + DateTime.Now.ToShortDateString() + Environment.NewLine + "Please email this log to support@mail.example";
        }

        public static String msgHdr()
        {
            return "Logged at: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " exec is: " + SystemInfo.ExecInfo.versionInfo;
        }

        public static String osVerson()
        {
            String errPlea = "";
            // Any major version other than 4 produces the advisory text, while version 4 returns
            // the empty string.
            if (Environment.Version.Major != 4)
            {
                errPlea = Environment.NewLine + Environment.NewLine + "You are running .NET Framework version " + Environment.Version.ToString();
                errPlea = errPlea + Environment.NewLine + "Suggest you update it to at least Version 4.0";
                errPlea = errPlea + Environment.NewLine + "See http://msdn.microsoft.com/en-us/library/5a4x27ek.aspx";
            }
            return errPlea;
        }
    }
}
