/*
 * Checks that ErrorLogger writes its header only when it starts a new log file, appends later
 * entries, and adds time and executable details only when asked.
 */
using System;
using System.IO;
using ErrorLog;
using Xunit;

namespace Tests
{
    public class ErrorLogTests
    {
        [Fact]
        public void LogWritesPleaOnceThenAppends()
        {
            // The first call ensures the log exists before its path is deleted, so the next call
            // starts a fresh file.
            ErrorLogger.log("first", false, false);
            File.Delete(ErrorLogger.logPath);
            ErrorLogger.log("first", false, false);
            string text = File.ReadAllText(ErrorLogger.logPath);
            Assert.StartsWith("Error Log started", text);
            Assert.Contains("msg: first", text);
            Assert.Contains(SystemInfo.ExecInfo.osVersion(), text);
            Assert.Contains(Environment.OSVersion.ToString(), SystemInfo.ExecInfo.osVersion());
            // With both flags false, no time line is written.
            Assert.DoesNotContain("Logged at", text);

            ErrorLogger.log("second", true, true);
            text = File.ReadAllText(ErrorLogger.logPath);
            File.Delete(ErrorLogger.logPath);
            // The header occurs once, so the second entry was appended rather than starting a new
            // log.
            Assert.Equal(text.IndexOf("Error Log started"), text.LastIndexOf("Error Log started"));
            Assert.Contains("Logged at: ", text);
            Assert.Contains("exec is: " + SystemInfo.ExecInfo.versionInfo, text);
            Assert.True(text.IndexOf("msg: second") > text.IndexOf("msg: first"));
            // The calling test's name appears in the entry.
            Assert.Contains("LogWritesPleaOnceThenAppends", text);
        }
    }
}
