/*
 * Checks uninstalling one feature pack with each program type argument, run from a copy beside the
 * agent. Whether other packs stay on in the config and whether the service key reads Running or
 * Stopped decides the outcome: full removal, a config edit, or an update file in
 * PackManagerUpdater. An unknown type removes nothing.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>J3: removing one feature pack, in its three outcomes, and an unknown type.</summary>
    public class FeaturePackTests
    {
        /// <summary>
        /// Turns a second pack on, so that removing the classic pack leaves one behind.
        /// </summary>
        static void TurnProxyPackOn(AgentSandbox a_pSandbox)
        {
            a_pSandbox.EditConfig(c => c.Replace("\"PATCH_PROXY_AGENT_MODE\" value=\"false\"", "\"PATCH_PROXY_AGENT_MODE\" value=\"true\""));
        }

        [Fact]
        public void LastPackRemovedTakesTheWholeAgentAndReportsThroughTheRds()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                // Points the config's empty URL element at the server's /RDS path. With no report
                // file in the arguments, the final entry must go there.
                l_pSandbox.EditConfig(c => c.Replace("<URL></URL>", "<URL>" + l_pSandbox.ServerUrl + "/RDS</URL>"));
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                // The parent id is a number no process is expected to have, so the program does
                // not wait for a parent.
                l_pSandbox.Run(l_szProgram, "ClassicUninstall", "QuietMode", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID);

                Assert.False(Directory.Exists(l_pSandbox.AgentPath));
                Assert.False(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
                Assert.Contains("Warning: Failed to read report progress parameters file", AgentSandbox.Log(l_szProgram));
                string l_szLast = l_pSandbox.ServerLines("activityLogEntry", 5000).Last();
                Assert.StartsWith("POST /RDS/activityLogEntry", l_szLast);
                Assert.Contains("Agent un-deployed by RDS 'LocalRDS'", l_szLast);
            }
        }

        [Fact]
        public void OtherPackLeftWithTheAgentStoppedTurnsThePackOffInTheConfig()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService("Stopped");
                TurnProxyPackOn(l_pSandbox);
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                l_pSandbox.Run(l_szProgram, "ClassicUninstall", "QuietMode", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID);

                // With the service stopped, the program edits the config itself: classic is off,
                // proxy stays on and the service remains.
                Assert.Equal("false", l_pSandbox.ConfigValue("CLASSIC_AGENT_MODE"));
                Assert.Equal("true", l_pSandbox.ConfigValue("PATCH_PROXY_AGENT_MODE"));
                Assert.True(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
                // No update XML may be left for the agent when the config was edited directly.
                Assert.Empty(Directory.GetFiles(Path.Combine(l_pSandbox.AgentPath, "PackManagerUpdater"), "*.xml"));
                Assert.Contains("Agent un-deployed by RDS", l_pSandbox.ServerLines("activityLogEntry", 5000).Last());
            }
        }

        [Fact]
        public void OtherPackLeftWithTheAgentRunningLeavesAnUpdateFileForTheAgent()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService("Running");
                TurnProxyPackOn(l_pSandbox);
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                l_pSandbox.Run(l_szProgram, "ProxyPatchManagementUninstall", "QuietMode", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID);

                // With the service running, the change goes through exactly one update file for
                // the agent; Single fails on zero or several.
                string l_szUpdateFile = Directory.GetFiles(Path.Combine(l_pSandbox.AgentPath, "PackManagerUpdater"), "*_AgentUpdateModuleParam.xml").Single();
                XDocument l_pUpdate = XDocument.Load(l_szUpdateFile);
                Assert.Equal("1", l_pUpdate.Descendants("Uninstall").Single().Value);
                Assert.Equal("PATCH_PROXY_AGENT_MODE", l_pUpdate.Descendants("SelectFeatureOperation").Single().Value);
                // The config is left as it was, so the pack stays on until the agent applies the
                // update file.
                Assert.Equal("true", l_pSandbox.ConfigValue("PATCH_PROXY_AGENT_MODE"));
                Assert.Contains("Agent un-deployed by RDS", l_pSandbox.ServerLines("activityLogEntry", 5000).Last());
            }
        }

        [Fact]
        public void UnknownTypeIsLoggedAndRemovesNothing()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                l_pSandbox.Run(l_szProgram, "SomeUninstall", "QuietMode", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID);

                // The double space is part of the text the program logs, and Contains matches it
                // exactly.
                Assert.Contains("Unsupported  feature device pack type: SomeUninstall", AgentSandbox.Log(l_szProgram));
                Assert.True(Directory.Exists(l_pSandbox.AgentPath));
                Assert.True(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
                Assert.Empty(l_pSandbox.ServerLines());
            }
        }
    }
}
