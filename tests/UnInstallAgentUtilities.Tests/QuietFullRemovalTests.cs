/*
 * Runs a full ForceUninstall QuietMode from a copy folder with a report file. The test then checks
 * the removed folders and keys, that only the embedded service marked as installed by the agent
 * goes, the backed-up agent log, and the exact three requests the server receives.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>J2: ForceUninstall QuietMode through the program's entry point.</summary>
    public class QuietFullRemovalTests
    {
        [Fact]
        public void ForceUninstallRemovesTheAgentAndReportsToTheServer()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                string l_szOursFolder = Directory.CreateDirectory(Path.Combine(l_pSandbox.Root, "Ours")).FullName;
                string l_szForeignFolder = Directory.CreateDirectory(Path.Combine(l_pSandbox.Root, "Foreign")).FullName;
                // InstalledByFenbeRex 1 marks the service for removal with its folder, while 0 on
                // the next key marks one to keep.
                AgentSandbox.SetKey(AgentSandbox.EMBEDDED + "ourservice", "InstallFolder", l_szOursFolder, "InstalledByFenbeRex", 1);
                AgentSandbox.SetKey(AgentSandbox.EMBEDDED + "foreignservice", "InstallFolder", l_szForeignFolder, "InstalledByFenbeRex", 0);
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                l_pSandbox.Run(l_szProgram, "ForceUninstall", "QuietMode", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID, l_pSandbox.WriteReportFile());

                Assert.False(Directory.Exists(l_pSandbox.AgentPath));
                Assert.False(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
                Assert.False(AgentSandbox.KeyExists("SOFTWARE\\FenbeRex"));
                Assert.False(Directory.Exists(l_szOursFolder));
                Assert.True(Directory.Exists(l_szForeignFolder));
                // The agent's log is saved into the program folder before the agent folder is
                // deleted.
                Assert.True(File.Exists(Path.Combine(l_szProgram, "AgentBackupLogs", "FenbeRexAgent.log")));
                string[] l_pLines = l_pSandbox.ServerLines("activityLogEntry", 5000);
                // Exactly three lines, which holds only because the constructor removed the
                // server's listening line.
                Assert.Equal(3, l_pLines.Length);
                Assert.Contains(l_pLines, l => l.StartsWith("POST /FenbeRexServer/addonsConsume/ourservice/installEmbeddedServicesResult application/json")
                                               && l.Contains("\"SenderID\":\"02-00-00-00-00-01\"") && l.Contains("\"State\":0"));
                Assert.Contains(l_pLines, l => l.StartsWith("POST /FenbeRexServer/snmperrorlog text/plain") && l.Contains("FenbeRexRCC Remote"));
                // The first three words of each line are method, path and content type, so the
                // final request must be the XML activity entry.
                Assert.Equal("POST /FenbeRexServer/activityLogEntry application/xml", string.Join(" ", l_pLines.Last().Split(' ').Take(3)));
                Assert.Contains("<Description>Agent un-deployed by RDS 'LocalRDS'</Description>", l_pLines.Last());
                Assert.Contains("<AccountId>1001</AccountId>", l_pLines.Last());
            }
        }
    }
}
