// Stand-in for the maker's SALog4cplus.dll (a managed wrapper over the native log4cplus
// library, which is not to be had). It appends one line per message (time, level, caller,
// text) to the file that log4cplus.properties beside this library names.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FenbeRex.SAInfrastructure.UnmanagedInterface
{
    public static class Log4cplus
    {
        private static readonly object m_pLock = new object();
        private static StreamWriter m_pWriter;

        /// <summary>
        /// Opens the file named by the first "log4cplus.appender.*.File" key of
        /// log4cplus.properties; a relative name is taken from this library's folder. Without
        /// that file nothing is logged.
        /// </summary>
        public static void InitLogger()
        {
            string l_szFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string l_szPropertiesPath = Path.Combine(l_szFolder, "log4cplus.properties");
            if (!File.Exists(l_szPropertiesPath))
            {
                return;
            }
            foreach (string l_szLine in File.ReadAllLines(l_szPropertiesPath))
            {
                string[] l_pKeyValue = l_szLine.Split(new[] { '=' }, 2);
                if (l_pKeyValue.Length == 2 && l_pKeyValue[0].Trim().StartsWith("log4cplus.appender.") && l_pKeyValue[0].Trim().EndsWith(".File"))
                {
                    string l_szLogPath = Path.Combine(l_szFolder, l_pKeyValue[1].Trim());
                    Directory.CreateDirectory(Path.GetDirectoryName(l_szLogPath));
                    lock (m_pLock)
                    {
                        m_pWriter = new StreamWriter(l_szLogPath, true) { AutoFlush = true };
                    }
                    return;
                }
            }
        }

        public static void Close()
        {
            lock (m_pLock)
            {
                if (m_pWriter != null)
                {
                    m_pWriter.Dispose();
                    m_pWriter = null;
                }
            }
        }

        public static void DEBUG_LogMessage(string a_szMessage, [CallerMemberName] string a_szCaller = "") { Write("DEBUG", a_szCaller, a_szMessage); }
        public static void INFO_LogMessage(string a_szMessage, [CallerMemberName] string a_szCaller = "") { Write("INFO", a_szCaller, a_szMessage); }
        public static void WARN_LogMessage(string a_szMessage, [CallerMemberName] string a_szCaller = "") { Write("WARN", a_szCaller, a_szMessage); }
        public static void ERROR_LogMessage(string a_szMessage, [CallerMemberName] string a_szCaller = "") { Write("ERROR", a_szCaller, a_szMessage); }
        public static void Persistent_LogMessage(string a_szMessage, [CallerMemberName] string a_szCaller = "") { Write("PERSISTENT", a_szCaller, a_szMessage); }

        private static void Write(string a_szLevel, string a_szCaller, string a_szMessage)
        {
            lock (m_pLock)
            {
                if (m_pWriter != null)
                {
                    m_pWriter.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, a_szLevel, a_szCaller, a_szMessage);
                }
            }
        }
    }
}
