/*
 * Runs the program from a copy folder with bad arguments or a blocking state and checks that it
 * logs the reason, leaves the agent folder and sends the server nothing. It also checks that an
 * agent whose config folder is gone is still removed.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>The mistakes and states that the uninstall run checks before it removes.</summary>
    public class ProgramArgumentTests
    {
        [Fact]
        public void ArgumentMistakesAreLoggedAndRemoveNothing()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                l_pSandbox.Run(l_szProgram);
                // Both runs use the same program folder, so both messages are read from one log.
                l_pSandbox.Run(l_szProgram, "ForceUninstall", "QuietMode", l_pSandbox.AgentPath, "abc");

                string l_szLog = AgentSandbox.Log(l_szProgram);
                Assert.Contains("Error: no  input parameters, can not uninstall the agent", l_szLog);
                Assert.Contains("Error: Failed to parse parent process id abc", l_szLog);
                Assert.True(Directory.Exists(l_pSandbox.AgentPath));
                Assert.Empty(l_pSandbox.ServerLines());
            }
        }

        [Fact]
        public void ParentStillRunningStopsTheRemoval()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                // The test's own process id is surely running, so the program must find the parent
                // has not exited and stop.
                l_pSandbox.Run(l_szProgram, "ForceUninstall", "QuietMode", l_pSandbox.AgentPath, Process.GetCurrentProcess().Id.ToString());

                Assert.Contains("hasn't stopped", AgentSandbox.Log(l_szProgram));
                Assert.True(Directory.Exists(l_pSandbox.AgentPath));
                Assert.Empty(l_pSandbox.ServerLines());
            }
        }

        [Fact]
        public void AgentWithoutConfigIsStillRemoved()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                string l_szProgram = l_pSandbox.InstallProgramCopy();
                // Deleted after InstallProgramCopy has copied the config beside the program, so
                // only the agent folder lacks it.
                Directory.Delete(Path.Combine(l_pSandbox.AgentPath, "Configuration"), true);

                l_pSandbox.Run(l_szProgram, "ForceUninstall", "QuietMode", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID);

                Assert.False(Directory.Exists(l_pSandbox.AgentPath));
                Assert.False(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
            }
        }
    }
}
