/*
 * Covers the MSI cleanup path two ways. The CleanMSI tests run the program from inside the agent
 * folder, after registry keys, config values, folders and a dummy process stand in for the parts
 * it should remove or keep; they then check what is gone, what stays, the config's
 * AgentStartupProperty and the server's report lines. The UninstallFromMsi tests call
 * UninstallAgentEngine in-process and check its return value, message, folder and keys.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>J5: CleanMSI from inside the agent folder, and J6: UninstallFromMsi.</summary>
    public class CleanMsiTests
    {
        /// <summary>
        /// An uninstall product key whose InstallLocation the test sets to a folder. The program is
        /// expected to remove both the key and that folder.
        /// </summary>
        const string PATCH_MANAGEMENT_PRODUCT = AgentSandbox.UNINSTALL + "{A0707C59-4B32-48B8-94ED-73BB68E1C569}";

        [Fact]
        public void CleanMsiRemovesTheThirdPartyPartsAndKeepsTheAgent()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                // CleanMSI runs from inside the agent folder, so the build output is copied there
                // rather than into a separate copy folder.
                l_pSandbox.InstallProgram(l_pSandbox.AgentPath);
                l_pSandbox.RegisterAgentService("Running");
                AgentSandbox.SetKey(AgentSandbox.SERVICES + "FenbeRexRCC Remote", "ImagePath", "rcc.exe");
                AgentSandbox.SetKey("SOFTWARE\\FenbeRex\\Agent", "Version", "1");
                string l_szEmbedded = Directory.CreateDirectory(Path.Combine(l_pSandbox.Root, "Embedded")).FullName;
                AgentSandbox.SetKey(AgentSandbox.EMBEDDED + "ourservice", "InstallFolder", l_szEmbedded, "InstalledByFenbeRex", 1);
                string l_szPatch = Directory.CreateDirectory(Path.Combine(l_pSandbox.Root, "PatchManagement")).FullName;
                AgentSandbox.SetKey(PATCH_MANAGEMENT_PRODUCT, "InstallLocation", l_szPatch);
                // Relies on the sample config holding an empty PatchManagementAgentInstallPath, so
                // that the config and the registry name the same folder.
                l_pSandbox.EditConfig(c => c.Replace("\"PatchManagementAgentInstallPath\" value=\"\"", "\"PatchManagementAgentInstallPath\" value=\"" + l_szPatch + "\""));
                AgentSandbox.SetKey(AgentSandbox.UNINSTALL + "FenbeRexAgent", "DisplayName", "FenbeRex Agent");
                string l_szAgentProcess = Path.Combine(l_pSandbox.Root, "FenbeRexAgent");
                // A copy of /bin/sleep named after the agent executable gives a process with the
                // agent's name that lives 120 seconds, unless it is killed.
                File.Copy("/bin/sleep", l_szAgentProcess);
                // The assertion below that it exits within 5 seconds shows CleanMSI ended it,
                // since left alone it would run far longer.
                Process l_pAgentProcess = Process.Start(l_szAgentProcess, "120");

                l_pSandbox.Run(l_pSandbox.AgentPath, "CleanMSI");

                Assert.False(Directory.Exists(l_szPatch));
                Assert.False(AgentSandbox.KeyExists(PATCH_MANAGEMENT_PRODUCT));
                Assert.False(Directory.Exists(l_szEmbedded));
                Assert.False(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexRCC Remote"));
                Assert.True(l_pAgentProcess.WaitForExit(5000));
                Assert.False(AgentSandbox.KeyExists(AgentSandbox.UNINSTALL + "FenbeRexAgent"));
                // CleanMSI removes the third-party parts and the uninstall entry, but the agent's
                // own service key, software key and program file must survive.
                Assert.True(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
                Assert.True(AgentSandbox.KeyExists("SOFTWARE\\FenbeRex\\Agent"));
                Assert.True(File.Exists(Path.Combine(l_pSandbox.AgentPath, "UnInstallAgentUtilities.exe")));
                Assert.Equal("UninstallAgentFromMsi", l_pSandbox.ConfigValue("AgentStartupProperty"));
                // Waits up to 5 seconds for an activityLogEntry line; the last line printed must
                // carry the MSI message.
                Assert.Contains("Agent un-deployed from the host machine using MSI", l_pSandbox.ServerLines("activityLogEntry", 5000).Last());
            }
        }

        [Fact]
        public void SecondCleanMsiMarksTheAgentUninstalledAndSendsNothing()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.InstallProgram(l_pSandbox.AgentPath);
                l_pSandbox.RegisterAgentService();
                // Presets the marker that a first CleanMSI leaves. The run must then move it on to
                // UninstalledAgentFromMsi and report nothing.
                l_pSandbox.EditConfig(c => c.Replace("\"AgentStartupProperty\" value=\"\"", "\"AgentStartupProperty\" value=\"UninstallAgentFromMsi\""));

                l_pSandbox.Run(l_pSandbox.AgentPath, "CleanMSI");

                Assert.Equal("UninstalledAgentFromMsi", l_pSandbox.ConfigValue("AgentStartupProperty"));
                Assert.DoesNotContain(l_pSandbox.ServerLines(), l => l.Contains("activityLogEntry"));
            }
        }

        [Fact]
        public void CleanMsiWithoutAnAgentConfigSendsNothing()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.InstallProgram(l_pSandbox.AgentPath);
                l_pSandbox.RegisterAgentService();
                // Without the config folder, the program logs the load failure and has no server
                // address to report to.
                Directory.Delete(Path.Combine(l_pSandbox.AgentPath, "Configuration"), true);

                l_pSandbox.Run(l_pSandbox.AgentPath, "CleanMSI");

                Assert.Contains("Error: Failed to load config file", AgentSandbox.Log(l_pSandbox.AgentPath));
                Assert.Empty(l_pSandbox.ServerLines());
            }
        }

        [Fact]
        public void UninstallFromMsiRemovesTheAgent()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                string l_szMessage = null;

                // Called in-process; the message is filled through ref.
                Assert.True(new UninstallAgentEngine().UninstallFromMsi(l_pSandbox.AgentPath, ref l_szMessage));

                Assert.False(Directory.Exists(l_pSandbox.AgentPath));
                Assert.False(AgentSandbox.KeyExists(AgentSandbox.SERVICES + "FenbeRexAgent"));
            }
        }

        [Fact]
        public void UninstallFromMsiFailsWhenTheAgentFolderStays()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                AgentSandbox.SetKey(AgentSandbox.UNINSTALL + "FenbeRexAgent", "DisplayName", "FenbeRex Agent");
                // An immutable file (chattr needs root, as CI runs) keeps the folder, as a file held open does on Windows.
                string l_szHeldFile = Path.Combine(l_pSandbox.AgentPath, "held.dll");
                File.WriteAllText(l_szHeldFile, "");
                // WaitForExit makes sure the flag is set before the engine tries to delete.
                Process.Start("chattr", "+i \"" + l_szHeldFile + "\"").WaitForExit();
                try
                {
                    string l_szMessage = null;

                    Assert.False(new UninstallAgentEngine().UninstallFromMsi(l_pSandbox.AgentPath, ref l_szMessage));

                    Assert.Equal("Error: Failed to delete agent folder", l_szMessage);
                    Assert.True(File.Exists(l_szHeldFile));
                    // The uninstall entry must be gone even though deleting the folder failed, so
                    // that key removal does not depend on the folder.
                    Assert.False(AgentSandbox.KeyExists(AgentSandbox.UNINSTALL + "FenbeRexAgent"));
                }
                finally
                {
                    // Clearing the flag in finally lets the sandbox's Dispose delete Root
                    // afterwards.
                    Process.Start("chattr", "-i \"" + l_szHeldFile + "\"").WaitForExit();
                }
            }
        }
    }
}
