using System;
using System.Windows.Forms;

namespace SystemInfo
{
    /// <summary>
    /// Facts about the running program and the machine for the error log.
    /// </summary>
    public static class ExecInfo
    {
        public static String versionInfo
        {
            get { return Application.ProductName + " " + Application.ProductVersion; }
        }

        public static String osVersion()
        {
            return "OS: " + Environment.OSVersion.ToString() + ", runtime: " + Environment.Version.ToString();
        }
    }
}
