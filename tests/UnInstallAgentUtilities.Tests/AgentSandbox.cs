/*
 * Sets up an isolated world for each test and runs the uninstall program in it under Mono, then
 * exposes what the tests check: folders, emulated registry keys, the program's log file and the
 * lines the local Python HTTP server prints. The static constructor fixes MONO_REGISTRY_PATH once
 * per test run, and each program started by Run inherits it, so SetKey, GetValue and KeyExists see
 * the same registry as the program. That registry and those environment variables are shared by
 * the whole process. So the assembly attribute below runs the tests one at a time, and each
 * constructor wipes SYSTEM and SOFTWARE before it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>
    /// One test's world: a temp folder with an agent installation made from stubs/SampleAgent,
    /// the server stand-in on a free loopback port, and a clean emulated registry (the test
    /// run's own MONO_REGISTRY_PATH, shared with the program runs it starts).
    /// </summary>
    public sealed class AgentSandbox : IDisposable
    {
        /// <summary>
        /// The largest int value, passed as the parent process id when a test expects no running
        /// process to have that id.
        /// </summary>
        public const string NO_SUCH_PID = "2147483647";
        public const string SERVICES = "SYSTEM\\CurrentControlSet\\Services\\";
        public const string UNINSTALL = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        public const string EMBEDDED = "SOFTWARE\\FenbeRex\\EmbeddedServices\\";

        /// <summary>
        /// Field initializers run in textual order, so this must stay above RepoRoot, whose
        /// FindRepoRoot reads it.
        /// </summary>
        public static readonly string BuildOutput = Path.GetDirectoryName(typeof(UninstallAgentEngine).Assembly.Location);
        static readonly string RepoRoot = FindRepoRoot();

        /// <summary>
        /// A fresh GUID gives each sandbox its own folder. It is only created when CopyFolder or
        /// InstallProgram first writes under it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "uninstall-test-" + Guid.NewGuid().ToString("N"));
        public readonly string AgentPath;
        public readonly string ServerUrl;
        readonly Process m_Server;
        /// <summary>
        /// Appended to on the process's output-reader thread, so every access locks the list
        /// itself.
        /// </summary>
        readonly List<string> m_ServerLines = new List<string>();

        static AgentSandbox()
        {
            // Child processes inherit environment variables, so each program run opens the same
            // emulated registry as this test process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "uninstall-test-registry-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        public AgentSandbox()
        {
            // Passing false means no exception when the subtree is absent, as on the first test of
            // a run.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);

            // The trailing argument 0 is passed to the script; the class summary describes the
            // result as a free loopback port.
            m_Server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, "stubs", "FenbeRexServer", "fenberex_server.py") + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                // e.Data is null when the stream closes, so that event adds nothing.
                m_Server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_ServerLines) m_ServerLines.Add(e.Data); };
                m_Server.BeginOutputReadLine();
                ServerUrl = "http://" + ServerLines("listening on", 10000).First().Split(' ').Last();
                // Drops the listening line so that the tests' Assert.Empty and exact-count checks
                // on ServerLines see only request lines.
                m_ServerLines.RemoveAt(0);

                AgentPath = Path.Combine(Root, "Agent");
                CopyFolder(Path.Combine(RepoRoot, "stubs", "SampleAgent"), AgentPath);
                // A plain text replace, so the sample config must contain that exact address for
                // the agent to report here.
                EditConfig(c => c.Replace("http://127.0.0.1:8787", ServerUrl));
            }
            catch
            {
                // Kills the server already started and removes Root before the exception
                // propagates, because a half-built sandbox never reaches the caller's using block.
                Dispose();
                throw;
            }
        }

        public void EditConfig(Func<string, string> a_Edit)
        {
            // Reads and rewrites the whole file. If the edit's search text is absent, the file is
            // written back unchanged and no error is raised.
            File.WriteAllText(ConfigPath(AgentPath), a_Edit(File.ReadAllText(ConfigPath(AgentPath))));
        }

        public static string ConfigPath(string a_szFolder)
        {
            return Path.Combine(a_szFolder, "Configuration", "AgentConfigurationFile.xml");
        }

        /// <summary>The value of a property in the agent's config file.</summary>
        public string ConfigValue(string a_szProperty)
        {
            // Single throws when no Property element, or more than one, has that name. A missing
            // value attribute throws too.
            return XDocument.Load(ConfigPath(AgentPath)).Descendants("Property").Single(p => (string)p.Attribute("name") == a_szProperty).Attribute("value").Value;
        }

        /// <summary>Copies the program's build output into a folder and returns that folder.</summary>
        public string InstallProgram(string a_szFolder)
        {
            Directory.CreateDirectory(a_szFolder);
            foreach (string l_szFile in Directory.GetFiles(BuildOutput))
            {
                // Copies only the top-level files of the build output, overwriting any that exist.
                // Subfolders are not copied, unlike CopyFolder.
                File.Copy(l_szFile, Path.Combine(a_szFolder, Path.GetFileName(l_szFile)), true);
            }
            return a_szFolder;
        }

        /// <summary>A folder holding the program with the agent config beside it, as the copy mode leaves it.</summary>
        public string InstallProgramCopy()
        {
            string l_szFolder = InstallProgram(Path.Combine(Root, "Copy"));
            CopyFolder(Path.Combine(AgentPath, "Configuration"), Path.Combine(l_szFolder, "Configuration"));
            return l_szFolder;
        }

        /// <summary>Runs the program under mono from a folder, and returns its process once it has exited.</summary>
        public Process Run(string a_szProgramFolder, params string[] a_pArgs)
        {
            // The exe path and each argument are wrapped in double quotes, so paths with spaces
            // stay one argument. Run(f, "/c") gives: mono "f/UnInstallAgentUtilities.exe" "/c".
            ProcessStartInfo l_pInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(a_szProgramFolder, "UnInstallAgentUtilities.exe") }.Concat(a_pArgs).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = a_szProgramFolder
            };
            // On Mono the ApplicationData folder follows XDG_CONFIG_HOME, so anything the program
            // puts there lands under Root/config.
            l_pInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Root, "config");
            Process l_pProcess = Process.Start(l_pInfo);
            // Waits up to two minutes and fails the test otherwise. The caller can then read the
            // exited process's Id.
            Assert.True(l_pProcess.WaitForExit(120000), "the program did not end");
            return l_pProcess;
        }

        /// <summary>The program's log in that folder, after waiting up to a_iTimeoutMs for a_szText in it.</summary>
        public static string Log(string a_szProgramFolder, string a_szText = null, int a_iTimeoutMs = 0)
        {
            string l_szPath = Path.Combine(a_szProgramFolder, "logs", "UnInstallAgentUtilities.log");
            // Polls every 100 ms. With a null text it returns the first read. With text and the
            // default timeout of 0, it reads twice at most.
            for (Stopwatch l_pWatch = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                string l_szLog = "";
                if (File.Exists(l_szPath))
                {
                    // FileShare.ReadWrite lets the file be read while a running program still
                    // holds it open for writing.
                    using (StreamReader l_pReader = new StreamReader(new FileStream(l_szPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        l_szLog = l_pReader.ReadToEnd();
                    }
                }
                // A missing file counts as an empty log, so a timeout on a log never written
                // returns an empty string.
                if (a_szText == null || l_szLog.Contains(a_szText) || l_pWatch.ElapsedMilliseconds > a_iTimeoutMs)
                {
                    return l_szLog;
                }
            }
        }

        public string WriteReportFile()
        {
            string l_szPath = Path.Combine(Root, "report.xml");
            // The report file names the server's snmperrorlog address as the place to send
            // progress.
            File.WriteAllText(l_szPath, "<ReportProgressParameters><ReportURL>" + ServerUrl + "/FenbeRexServer/snmperrorlog</ReportURL></ReportProgressParameters>");
            return l_szPath;
        }

        /// <summary>The server's lines so far, after waiting up to a_iTimeoutMs for one containing a_szText.</summary>
        public string[] ServerLines(string a_szText = null, int a_iTimeoutMs = 0)
        {
            for (Stopwatch l_pWatch = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                // Locking stops the reader thread from adding lines while Any and ToArray walk the
                // list. The returned array is a snapshot.
                lock (m_ServerLines)
                {
                    if (a_szText == null || m_ServerLines.Any(l => l.Contains(a_szText)) || l_pWatch.ElapsedMilliseconds > a_iTimeoutMs)
                    {
                        return m_ServerLines.ToArray();
                    }
                }
            }
        }

        public static void SetKey(string a_szPath, params object[] a_pNamesAndValues)
        {
            using (RegistryKey l_pKey = Registry.LocalMachine.CreateSubKey(a_szPath))
            {
                // Names sit at even indexes and values right after them: SetKey(p, "A", 1, "B",
                // "x") sets A=1 and B="x". An odd count throws on the last name.
                for (int i = 0; i < a_pNamesAndValues.Length; i += 2)
                {
                    l_pKey.SetValue((string)a_pNamesAndValues[i], a_pNamesAndValues[i + 1]);
                }
            }
        }

        public static object GetValue(string a_szPath, string a_szName)
        {
            using (RegistryKey l_pKey = Registry.LocalMachine.OpenSubKey(a_szPath))
            {
                // Null both when the key is absent and when the key has no such value.
                return l_pKey == null ? null : l_pKey.GetValue(a_szName);
            }
        }

        public static bool KeyExists(string a_szPath)
        {
            using (RegistryKey l_pKey = Registry.LocalMachine.OpenSubKey(a_szPath))
            {
                return l_pKey != null;
            }
        }

        /// <summary>Registers the agent service, its image in the agent folder, in the given state.</summary>
        public void RegisterAgentService(string a_szStatus = "Stopped")
        {
            // The image path is quoted, the way service ImagePath values hold paths that may
            // contain spaces.
            SetKey(SERVICES + "FenbeRexAgent", "ImagePath", "\"" + Path.Combine(AgentPath, "FenbeRexAgent.exe") + "\"", "Status", a_szStatus);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the server has already exited.
            try { m_Server.Kill(); } catch (InvalidOperationException) { }
            // A Root that was never created raises DirectoryNotFoundException, which is an
            // IOException and so is ignored as well.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        static void CopyFolder(string a_szSource, string a_szTarget)
        {
            Directory.CreateDirectory(a_szTarget);
            foreach (string l_szFile in Directory.GetFiles(a_szSource))
            {
                File.Copy(l_szFile, Path.Combine(a_szTarget, Path.GetFileName(l_szFile)), true);
            }
            foreach (string l_szDir in Directory.GetDirectories(a_szSource))
            {
                CopyFolder(l_szDir, Path.Combine(a_szTarget, Path.GetFileName(l_szDir)));
            }
        }

        static string FindRepoRoot()
        {
            string l_szDir = BuildOutput;
            // Climbs parent folders from the build output until one holds stubs/SampleAgent.
            while (!Directory.Exists(Path.Combine(l_szDir, "stubs", "SampleAgent")))
            {
                l_szDir = Path.GetDirectoryName(l_szDir);
            }
            return l_szDir;
        }
    }
}
