/*
 * Tests the /c mode. The program, run from the agent folder, copies itself and its config to the
 * application data folder (Root/config/Agent here) and starts that copy. The copy removes the
 * agent and leaves its own files queued for deletion at reboot. Because Run returns when the first
 * process exits, the test polls the copy's log until it reports completion.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>J1: /c from inside the agent folder, the started copy doing the removal.</summary>
    public class CopyModeTests
    {
        /// <summary>
        /// The files the copy must hold, in the order their deletion is expected to be scheduled.
        /// </summary>
        static readonly string[] COPIED_FILES = { "UnInstallAgentUtilities.exe", "UnInstallAgentUtilities.exe.config", "SAInfrastructure.dll", "SALog4cplus.dll",
                                                  "log4cplus.properties", "Newtonsoft.Json.dll", "SAEmbeddedServicesInstallationUtility.dll" };

        [Fact]
        public void CopyModeStartsACopyFromAppDataThatRemovesTheAgent()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                l_pSandbox.InstallProgram(l_pSandbox.AgentPath);
                string l_szReportFile = l_pSandbox.WriteReportFile();
                // Run sets XDG_CONFIG_HOME to Root/config, so the copy lands in Root/config/Agent.
                string l_szCopy = Path.Combine(l_pSandbox.Root, "config", "Agent");

                Process l_pFirst = l_pSandbox.Run(l_pSandbox.AgentPath, "/c", "ForceUninstall", "QuietMode", l_szReportFile);

                // Waits up to 60 seconds, since the copy may still be running after the first
                // process has exited.
                string l_szCopyLog = AgentSandbox.Log(l_szCopy, "Complete uninstall successfully", 60000);
                // The copy's arguments put the agent path and the first process's id before the
                // report file. From "/c ForceUninstall QuietMode r.xml" the copy gets
                // "ForceUninstall QuietMode <AgentPath> <firstId> r.xml".
                Assert.Contains(string.Format("ForceUninstall QuietMode {0} {1} {2}", l_pSandbox.AgentPath, l_pFirst.Id, l_szReportFile), l_szCopyLog);
                Assert.Contains("Complete uninstall successfully", l_szCopyLog);
                Assert.False(Directory.Exists(l_pSandbox.AgentPath));
                Assert.True(File.Exists(AgentSandbox.ConfigPath(l_szCopy)));
                string[] l_pPending = (string[])AgentSandbox.GetValue("SYSTEM\\CurrentControlSet\\Control\\Session Manager", "PendingFileRenameOperations");
                // Entries in that multi-string value come in source/target pairs, so even indexes
                // are the sources. Assert.Equal compares them in order, each as "\??\" followed by
                // the copied path.
                Assert.Equal(COPIED_FILES.Select(f => "\\??\\" + Path.Combine(l_szCopy, f)), l_pPending.Where((p, i) => i % 2 == 0));
                // The files are only scheduled for deletion, so they must still exist now.
                Assert.All(COPIED_FILES, f => Assert.True(File.Exists(Path.Combine(l_szCopy, f))));
                string[] l_pLines = l_pSandbox.ServerLines("activityLogEntry", 5000);
                Assert.Contains(l_pLines, l => l.StartsWith("POST /FenbeRexServer/snmperrorlog"));
                Assert.Contains("Agent un-deployed by RDS 'LocalRDS'", l_pLines.Last());
            }
        }

        [Fact]
        public void CopyModeWithoutFurtherArgumentsStartsNothing()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.InstallProgram(l_pSandbox.AgentPath);

                l_pSandbox.Run(l_pSandbox.AgentPath, "/c");

                Assert.Contains("Failed to prepare uninstall agent environment", AgentSandbox.Log(l_pSandbox.AgentPath));
                // With no further arguments, no copy folder may be created under Root/config and
                // the agent stays.
                Assert.False(Directory.Exists(Path.Combine(l_pSandbox.Root, "config")));
                Assert.True(Directory.Exists(l_pSandbox.AgentPath));
            }
        }
    }
}
