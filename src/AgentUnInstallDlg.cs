using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using FenbeRex.SAInfrastructure.Error;
using System;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using System.Windows.Forms;
using System.Drawing;

namespace UnInstallAgentUtilities
{
    public partial class AgentUnInstallDlg : Form
    {
        /// <summary>
        /// Progress dialog for the uninstall engine. Call Init before StartUnInstall, because the
        /// worker reads the stored type, path and process id.
        /// </summary>
        private BackgroundWorker m_pBackgroundWorker;
        private Label label1;
        private Label m_Status;
        private ProgressBar progressBar1;

        private String m_szUnInstallType;
        private int m_ProcessID;
        private String m_szDeletePath;
        private UninstallAgentEngine m_oUninstallAgentEngine;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private Button m_ErrorExitBut;
        public AgentUnInstallDlg()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            InitializeComponent();

            //Initialize BackgroundWorker
            m_pBackgroundWorker = new BackgroundWorker();

            //init UninstallAgentEngine
            m_oUninstallAgentEngine = new UninstallAgentEngine();

            Log4cplus.DEBUG_LogMessage("Leave");
        }

        /// <summary>
        /// Only stores the values and checks nothing, so a bad path or id shows up later in the
        /// engine's Init.
        /// </summary>
        public bool Init( String a_szUnInstallType , String a_szAgentInstallationPath , Int32 a_iParentProcessId )
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;

            try
            {
                m_szUnInstallType = a_szUnInstallType;
                m_ProcessID = a_iParentProcessId;
                m_szDeletePath = a_szAgentInstallationPath;
            }
            catch(Exception e)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        private void AgentUnInstallDlg_Load(object sender, EventArgs e)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            try
            {
                // The Exit button's visibility also works as the error flag that
                // RunWorkerCompleted reads, so it must start hidden.
                m_ErrorExitBut.Visible = false;
                //Set Up Event for Doing the work
                m_pBackgroundWorker.DoWork += new DoWorkEventHandler(l_pBackgroundWorker_DoWork);
                // Engine statuses go through UpdateProgress to ReportProgress. ReportProgress
                // throws unless WorkerReportsProgress is true, which is set below before
                // RunWorkerAsync.
                m_oUninstallAgentEngine.OnNewStatus += new UninstallAgentEngine.ReportStatus(UpdateProgress);

                //Setup Events for Progress Change and Completion
                m_pBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(l_pBackgroundWorker_ProgressChanged);
                m_pBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_pBackgroundWorker_RunWorkerCompleted);

                //Allow the BackgroundWorker thread to raise an event, which allows us to update the UI.
                m_pBackgroundWorker.WorkerReportsProgress = true;

                //Set up a progress bar for the user to watch - the max value you record here is when the BackgroundWorker is finished doing its work. Everything is 100% indexed, not a number that you pick yourself.
                progressBar1.Maximum = 100;

                //Start asynchronous operation, which will call the DoWork event handler
                m_pBackgroundWorker.RunWorkerAsync();
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));
            }

            Log4cplus.DEBUG_LogMessage("Leave");
        }

        private void m_pBackgroundWorker_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {            
            try
            {
                // Remove window if there is not issue
                if (!m_ErrorExitBut.Visible)
                {
                    // With the Exit button shown the form stays open. ControlBox is off, so Exit
                    // is then the only way to close it.
                    this.Close();
                }
            }
            catch (Exception oException)
            {
                String m_szMessage = oException.Message;
            }
        }

        private void l_pBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            m_Status.Text = (String)e.UserState;
            // The percentage is ignored. Each status adds 16 and Increment stops at the Maximum of
            // 100, so the bar is full on the seventh status (6 × 16 = 96).
            progressBar1.Increment(16);

            Log4cplus.DEBUG_LogMessage("Leave");
        }

        #region Support Functionality

        /// <summary>
        /// This function reports new status to the parent 
        /// </summary>
        private Boolean UpdateProgress(String a_szNewStatus)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;

            try
            {
                // Percentage 0 is not used, because ProgressChanged advances the bar by a fixed
                // step.
                m_pBackgroundWorker.ReportProgress(0, a_szNewStatus);
                // Blocks the raising thread for 500 ms per status, so ten statuses add five
                // seconds.
                Thread.Sleep(500);

            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception Occurred, System Error {0},  System Description {1}", Marshal.GetLastWin32Error(), oException.Message));
                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        #endregion

        #region DoWork Event

        private void l_pBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            String l_szErrorDescription = null;
            // This runs on the worker thread, so the controls are changed through Invoke on the
            // thread that owns them.
            MethodInvoker l_pShowError = delegate
            {
                m_ErrorExitBut.Visible = true;
                m_Status.Text = l_szErrorDescription;
                m_Status.ForeColor = Color.Red;
            };

            try
            {
                // The uninstall runs only after the engine's Init succeeds. Either failure, or an
                // exception, shows its description in red and reveals Exit.
                if(!m_oUninstallAgentEngine.Init(m_szDeletePath , m_ProcessID , ref l_szErrorDescription))
                {
                    Invoke(l_pShowError);
                }
                else if (!m_oUninstallAgentEngine.UninstallFeatureDevicePack(m_szUnInstallType, ref l_szErrorDescription))
                {
                    Invoke(l_pShowError);
                }
            }
            catch (Exception e1)
            {
                l_szErrorDescription = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e1.Message);
                Log4cplus.ERROR_LogMessage(l_szErrorDescription);
                Invoke(l_pShowError);
            }

            Log4cplus.DEBUG_LogMessage("Leave");
        }

        public void StartUnInstall()
        {
                Log4cplus.DEBUG_LogMessage("Enter");
                // Blocks until the form closes. The Load handler starts the worker.
                this.ShowDialog();
                Log4cplus.DEBUG_LogMessage("Leave");
        }
        #endregion

        private void button1_Click(object sender, EventArgs e)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            // Handler for the Exit button, the only way to close the form after an error.
            Close();
            Log4cplus.DEBUG_LogMessage("Leave");
        }

    }
}
