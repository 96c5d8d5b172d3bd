/*
 * Two tests drive the uninstall dialog end to end. The first runs an installed copy of the program
 * in Window mode against a sandboxed agent. It checks that the agent directory is gone, that
 * progress was logged at least seven times, and that the server's last activity entry records the
 * removal. The second hosts the dialog on its own STA thread with an unknown uninstall type and
 * polls through Invoke until the failure appears. It then checks that the dialog stays open in red
 * until Exit is clicked and that the agent is left in place.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UnInstallAgentUtilities.Tests
{
    /// <summary>J4: the progress dialog (needs a display: the tests run under xvfb-run).</summary>
    public class WindowModeTests
    {
        [Fact]
        public void DialogRemovesTheAgentAndClosesByItself()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                l_pSandbox.RegisterAgentService();
                string l_szProgram = l_pSandbox.InstallProgramCopy();

                l_pSandbox.Run(l_szProgram, "ForceUninstall", "Window", l_pSandbox.AgentPath, AgentSandbox.NO_SUCH_PID);

                Assert.False(Directory.Exists(l_pSandbox.AgentPath));
                string l_szLog = AgentSandbox.Log(l_szProgram);
                // Counts log lines written by the progress handler, so a run that reports fewer
                // than seven progress steps fails here.
                Assert.True(l_szLog.Split('\n').Count(l => l.Contains("[l_pBackgroundWorker_ProgressChanged] Enter")) >= 7);
                // Only the last activityLogEntry line the server received is checked.
                Assert.Contains("Agent manually un-deployed from the host machine", l_pSandbox.ServerLines("activityLogEntry", 5000).Last());
            }
        }

        [Fact]
        public void FailureStaysOpenInRedUntilExit()
        {
            using (AgentSandbox l_pSandbox = new AgentSandbox())
            {
                // Makes a control changed from the worker thread throw, as a debugger does on Windows.
                Control.CheckForIllegalCrossThreadCalls = true;
                AgentUnInstallDlg l_pDialog = null;
                // ShowDialog blocks, so the dialog runs on its own STA thread. IsBackground keeps
                // a dialog that never closes from holding the test process open.
                Thread l_pUiThread = new Thread(() =>
                {
                    l_pDialog = new AgentUnInstallDlg();
                    l_pDialog.Init("SomeUninstall", l_pSandbox.AgentPath, int.MaxValue);
                    l_pDialog.ShowDialog();
                });
                l_pUiThread.IsBackground = true;
                l_pUiThread.SetApartmentState(ApartmentState.STA);
                l_pUiThread.Start();

                Control l_pExit = null;
                Control l_pStatus = null;
                // Invoke needs a created handle before it can marshal calls to the UI thread.
                SpinWait.SpinUntil(() => l_pDialog != null && l_pDialog.IsHandleCreated, 10000);
                Func<bool> l_ExitShown = () => (bool)l_pDialog.Invoke((Func<bool>)(() =>
                {
                    l_pExit = l_pDialog.Controls.Find("m_ErrorExitBut", false).Single();
                    l_pStatus = l_pDialog.Controls.Find("m_Status", false).Single();
                    // Exit is visible until Load hides it, so wait for the failure text as well.
                    return l_pExit.Visible && l_pStatus.Text.Contains("SomeUninstall");
                }));
                Assert.True(SpinWait.SpinUntil(l_ExitShown, 30000));
                // The pause gives the dialog time to close by itself if it were going to, which
                // IsAlive then rules out.
                Thread.Sleep(1000);

                Assert.True(l_pUiThread.IsAlive);
                l_pDialog.Invoke((Action)(() =>
                {
                    Assert.Equal(Color.Red, l_pStatus.ForeColor);
                    Assert.Contains("Unsupported  feature device pack type: SomeUninstall", l_pStatus.Text);
                    ((Button)l_pExit).PerformClick();
                }));
                // Clicking Exit ends ShowDialog and lets the thread finish, while the failed
                // uninstall leaves the agent directory intact.
                Assert.True(l_pUiThread.Join(10000));
                Assert.True(Directory.Exists(l_pSandbox.AgentPath));
            }
        }
    }
}
