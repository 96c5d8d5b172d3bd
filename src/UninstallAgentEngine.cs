/*
 * Removes an installed agent from the machine, either completely or by dropping one feature device
 * pack while the rest stay enabled. Init must run first: it stores the install path and parent
 * process id, creates the agent service controller, loads the agent XML configuration and starts a
 * FeatureDevicePackManagerEngine, and later steps read all of these from fields.
 * UninstallFeatureDevicePack asks that engine what the remaining packs require, then either runs
 * ForceUninstallAgent or reconfigures the agent. ForceUninstallAgent walks a fixed sequence that
 * ends with deleting the services, registry keys, install folder and Add/Remove Programs records.
 * Progress strings go out through OnNewStatus, and embedded service results and activity log
 * entries are posted to the server through a PostToServerMsgQ.
 */
using System;
using System.Collections;
using System.Text;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using FenbeRex.SAInfrastructure.Error;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;
using FenbeRex.SAAgentCommon;
using FenbeRex.SAInfrastructure.Communication;
using FenbeRex.SAInfrastructure;
using FenbeRex.SAAgentCommon.UnmanagedInterface;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices;
using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;
using Newtonsoft.Json;

namespace UnInstallAgentUtilities
{
    /// <summary>
    /// State for one uninstall lives in instance fields. Init refuses to run twice and never
    /// resets, so a second Init with a different path keeps the first path.
    /// </summary>
    public class UninstallAgentEngine : IDisposable
    {
        #region Events
        /// <summary>
        /// Handlers receive a readable description of the current step; ReportProgress does not
        /// look at the bool they return.
        /// </summary>
        public delegate bool ReportStatus(string a_szNewStatus);

        /// <summary>
        /// Raised by ReportProgress once per stage. An exception thrown by a handler is caught and
        /// logged there and does not abort the uninstall step.
        /// </summary>
        public event ReportStatus OnNewStatus;
        #endregion

        #region Attributes

        /// <summary>
        /// Milliseconds slept before the first folder delete attempt in DeleteAgentFolder.
        /// </summary>
        protected const int DELETE_AGENT_FOLDER_SLEEP_BEFORE_DELETE_AGENT_FOLDER = 1000;
        /// <summary>
        /// Milliseconds slept before the second folder delete attempt.
        /// </summary>
        protected const int DELETE_AGENT_FOLDER_SLEEP_AFTER_FIRST_DELETE_RETRY = 2000;
        /// <summary>
        /// Number of extra attempts made after the first two, each one preceded by
        /// DELETE_AGENT_FOLDER_FAILURE_INTERVAL. With the value 1 the folder is tried three times
        /// in total, after waits of 1000, 2000 and 3000 milliseconds, which is at most 6 seconds of
        /// sleep.
        /// </summary>
        protected const int DELETE_AGENT_FOLDER_MAX_RETRYS = 1;
        protected const int DELETE_AGENT_FOLDER_FAILURE_INTERVAL = 3000;

        /// <summary>
        /// Shown through OnNewStatus only when DetectIfPatchManagementAgentInstalled reports the
        /// patch management agent as present.
        /// </summary>
        protected const string REMOVEE_PATCH_MANAGEMENT_UI_MESSAGE = "Removing Patch Management\r\n " +
                                                                           "This remove operation it can take up to 3 minutes";
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; DeleteMsiRegistryKeys removes this key together with its
        /// whole subtree.
        /// </summary>
        protected const string AGENT_SETTING_REGISTRY_PATH = "SOFTWARE\\FenbeRex\\";

        protected DeleteRegistryUtilities m_pDeleteRegistryUtilities;
        /// <summary>
        /// Set by LoadAgentConfigFile and left null when the config file is absent. The account,
        /// machine id and network code below reads it without a null check, so with no config those
        /// paths throw inside their callers' try blocks and come back as a failed result.
        /// </summary>
        protected AgentConfig m_pAgentConfig;
        /// <summary>
        /// Created in Init. It decides what the remaining packs require, applies config changes for
        /// a stopped agent and removes the Add/Remove Programs records.
        /// </summary>
        protected FeatureDevicePackManagerEngine m_pPackDeviceManagementEngine;
        /// <summary>
        /// Built by BuildAgentUpdateParameters. BuildDeviceStatus reads it and
        /// SaveFeatureDevicePackInAgentFolder serializes it, so it must be set before either of
        /// them runs.
        /// </summary>
        protected AgentUpdateParameters m_pAgentUpdateParameters;
        protected string m_szAgentInstallPath;
        /// <summary>
        /// Parent uninstall process id. With -1, WaitForStopProcess returns at once; with any other
        /// value it looks that id up in the running process list.
        /// </summary>
        protected int m_iProcessID;

        /// <summary>
        /// Created in Init and released in Dispose. Its Status decides in
        /// ApplyFeatureDevicePackOnAgent whether the running agent or the config file receives the
        /// change.
        /// </summary>
        protected ServiceController m_pAgentServiceController;
        /// <summary>
        /// Becomes true only after every Init step has succeeded, so a failed Init can be called
        /// again.
        /// </summary>
        protected bool m_bIsInitialized;

        /// <summary>
        /// Holds the names of the eAgentSubProcesses enum members, which are used as the process
        /// names handed to KillProcessList.
        /// </summary>
        protected string[] m_pAgentSubProcesses;


        #endregion

        #region Public
        public UninstallAgentEngine()
        {
            // The registry helper and the process name list are the only state that exists before
            // Init.
            m_pDeleteRegistryUtilities = new DeleteRegistryUtilities();
            // fill the agent process list 
            m_pAgentSubProcesses = Enum.GetNames(typeof(eAgentSubProcesses));
        }

        /// <summary>
        /// Finalizer that releases the service controller when Dispose was not called explicitly.
        /// </summary>
        ~UninstallAgentEngine()
        {
            Dispose();
        }

        /// <summary>
        /// Returns true on success, and also when the object is already initialized. On failure
        /// a_szErrorMsg carries the reason and m_bIsInitialized stays false. The steps run in a
        /// fixed order: service controller, then config file, then pack engine, because the pack
        /// engine is given the loaded config and the install path.
        /// </summary>
        public bool Init(string a_szAgentInstallPath, int a_iProcessID, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            bool l_bStatus = true;

            try
            {
                // in case of the object already been initilize
                // just return with success
                if (m_bIsInitialized)
                {
                    Log4cplus.WARN_LogMessage(string.Format("Warning: The object already initialized"));
                    // A repeated call ignores its arguments and keeps the path and process id from
                    // the first successful Init.
                    goto L0;
                }

                // set internal parameters
                m_szAgentInstallPath = a_szAgentInstallPath;
                m_iProcessID = a_iProcessID;
                Log4cplus.INFO_LogMessage(string.Format("Info: Init the uninstall agent engine with the parameters:\r\n" +
                                                             " Agent Install Path {0}\r\n" +
                                                             "Parent ununstall process ID: {1}", m_szAgentInstallPath, m_iProcessID));

                // Try to get agent service controller 
                Log4cplus.INFO_LogMessage(string.Format("Info: Getting the agent  windows service controller handler object"));
                l_bStatus = GetAgentServiceController(ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to get agent service controller"));
                    l_bStatus = false;
                    goto L0;
                }


                // Load the agent config file
                Log4cplus.INFO_LogMessage(string.Format("Info: Loading the agent config file from {0}", m_szAgentInstallPath));
                // A missing config file still counts as success here and leaves m_pAgentConfig
                // null, so the pack engine below can be initialized with a null config.
                l_bStatus = LoadAgentConfigFile(m_szAgentInstallPath, ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to load agent config file"));
                    l_bStatus = false;
                    goto L0;
                }



                // Init the device pack engine
                Log4cplus.INFO_LogMessage(string.Format("Info: Init the feature device pack manager engine object"));
                // A new engine is created on each Init that gets this far, replacing any engine
                // left behind by an earlier failed attempt.
                m_pPackDeviceManagementEngine = new FeatureDevicePackManagerEngine();
                l_pError = m_pPackDeviceManagementEngine.Init(m_pAgentConfig, m_szAgentInstallPath);
                if (!l_pError.Success)
                {
                    a_szErrorMsg = string.Format("Error: Failed to init pack device management engine");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    goto L0;
                }

                // Update object initialize state
                m_bIsInitialized = true;
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }

        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bStatus;
        }

        /// <summary>
        /// Accepts ForceUninstall, ClassicUninstall or ProxyPatchManagementUninstall, compared
        /// without regard to case; any other value fails in BuildAgentUpdateParameters. Requires a
        /// successful Init, because it uses the pack engine and the service controller. Returns
        /// true when the chosen path succeeds. It also returns true, changing nothing, when the
        /// engine reports an action other than NONE or CONFIGURATION_CHANGED.
        /// </summary>
        public bool UninstallFeatureDevicePack(string a_szFeatureDevicePackType, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            // Starts at zero and is overwritten by BuildDeviceStatus through its ref parameter.
            FeatureDevicePackManagerEngine.RequiredAgentActionAfterFeatureChange l_AgentActionAfterFeatureChange = 0;
            try
            {
                Log4cplus.INFO_LogMessage(string.Format("Info: The uninstall feature device pack started  with command {0}", a_szFeatureDevicePackType));
                ReportProgress("Analyzing Uninstall parameters");

                // in case ForceUninstall 
                if (a_szFeatureDevicePackType.ToLower() == "ForceUninstall".ToLower())
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: Agent need to be completely uninstall"));
                    l_bStatus = ForceUninstallAgent(ref a_szErrorMsg);
                    if (!l_bStatus)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to force uninstall the agent"));
                        l_bStatus = false;
                    }

                    goto L0;
                }

                // Build Agent Update parameters
                l_bStatus = BuildAgentUpdateParameters(a_szFeatureDevicePackType, ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to build agent update parameters"));
                    goto L0;
                }


                // Check remain agent device pack status 
                l_bStatus = m_pPackDeviceManagementEngine.BuildDeviceStatus(m_pAgentUpdateParameters, ref l_AgentActionAfterFeatureChange);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to examine agent device status"));
                    goto L0;
                }


                // NONE means no pack remains after this removal, so the whole agent is removed
                // instead of reconfigured.
                if (l_AgentActionAfterFeatureChange == FeatureDevicePackManagerEngine.RequiredAgentActionAfterFeatureChange.NONE)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The Agent uninstall process detected that all packed are remove, Therefore  the agent will completely uninstall"));
                    l_bStatus = ForceUninstallAgent(ref a_szErrorMsg);
                    if (!l_bStatus)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to uninstall the agent"));
                        l_bStatus = false;
                    }

                    goto L0;
                }

                // Apply new Agent setting 
                ReportProgress("Apply New agent Setting");
                if (l_AgentActionAfterFeatureChange == FeatureDevicePackManagerEngine.RequiredAgentActionAfterFeatureChange.CONFIGURATION_CHANGED)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The Agent uninstall process detected There is one more packed are still enable, Therefore Agent will reconfigurer itself by removed the pack {0}", a_szFeatureDevicePackType));
                    l_bStatus = ApplyFeatureDevicePackOnAgent(l_AgentActionAfterFeatureChange, ref a_szErrorMsg);
                    if (!l_bStatus)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to apply feature device pack on agent"));
                        l_bStatus = false;
                    }
                }
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Only the wait for the parent process can stop the sequence early; every later step runs
        /// even when an earlier one fails. Failures to remove patch management or embedded
        /// services, or to back up the logs, count only as warnings. Services are removed and
        /// processes killed before the folder is deleted. The logs are copied out before that
        /// deletion, because the logs folder lives inside the install folder.
        /// </summary>
        public bool ForceUninstallAgent(ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            bool l_bStatus = true;
            try
            {
                ReportProgress("Preparing environment");
                // Wait for parent uninstall process 
                Log4cplus.INFO_LogMessage(string.Format("Info: Wait for parent uninstall process to exit before start to uninstall the agent"));
                // Returns immediately when m_iProcessID is -1; otherwise it waits up to 5 seconds
                // for the parent process to exit.
                l_bStatus = WaitForStopProcess(ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to wait for stop process, Description: {0}", a_szErrorMsg));
                    l_bStatus = false;
                    goto L0;
                }

                // Uninstall patch management
                ReportProgress("Removing Patch Management");
                Log4cplus.INFO_LogMessage(string.Format("Info: Uninstall the GFI patch Management agent"));
                // Runs while the install folder still exists, because the MSI product lookup
                // inside is given that path.
                l_pError = UninstallPatchManagementAgent(m_szAgentInstallPath, ref a_szErrorMsg);
                if (!l_pError.Success)
                {
                    Log4cplus.WARN_LogMessage(string.Format("Warning: Failed to uninstall patch management agent"));
                    l_bStatus = true;
                }

                // UnInstall Embedded Services 

                l_pError = this.UnInstallEmbeddedService();
                if (!l_pError.Success)
                {
                    Log4cplus.WARN_LogMessage("Warning: Failed to uninstall Embedded Services");
                    l_bStatus = true;
                }



                // DeletAgent Registry Keys (IntsAll)
                ReportProgress("Removing Registry keys");
                Log4cplus.INFO_LogMessage(string.Format("Info: Delete Delphi agent registry keys"));
                // A failure here is logged, and the remaining steps still run.
                l_bStatus = m_pDeleteRegistryUtilities.DeleteRegKey("SOFTWARE\\Telvero\\Agent", true);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to delete registry path  {0}", "SOFTWARE\\Telvero\\Agent"));
                    l_bStatus = false;
                }


                // Removes the agent settings subtree under HKEY_LOCAL_MACHINE; when that key is
                // absent, the step counts as success.
                l_pError = DeleteMsiRegistryKeys();
                if (!l_pError.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to delete Agent settings registry"));
                    l_bStatus = false;
                }


                // Delete Agent Windows servers (ALL)
                ReportProgress("Removing Agent Windows services");
                Log4cplus.INFO_LogMessage(string.Format("Info: Delete agent windows servers"));
                // Removes the main agent service and the remote service, then kills the agent
                // processes by name, so processes started from the install folder are gone before
                // it is deleted.
                l_bStatus = DeleteAgentServices(ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to delete Servers"));
                    l_bStatus = false;
                }


                // Backup Delphi agent logs 
                ReportProgress("Backup agent logs files");
                Log4cplus.INFO_LogMessage(string.Format("Info: Backup agent logs files before delete the agent files"));
                // Must come before DeleteAgentFolder, because the logs it copies sit under the
                // install path.
                l_bStatus = BackupAgentLogsFiles();
                if (!l_bStatus)
                {
                    Log4cplus.WARN_LogMessage(string.Format("Warning: Failed to backup agent logs files"));
                    l_bStatus = true;
                }

                // Delete agent Folder
                ReportProgress("Removing Agent files");
                Log4cplus.INFO_LogMessage(string.Format("Info: Delete agent folder {0}", m_szAgentInstallPath));
                // Tries up to three times with growing sleeps, giving the processes that were just
                // killed time to let go of the folder.
                l_bStatus = DeleteAgentFolder(m_szAgentInstallPath);
                if (!l_bStatus)
                {
                    a_szErrorMsg = string.Format("Error: Failed to delete agent folder");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                }

                // delete the agent from the products install 
                ReportProgress("Removing Agent Products registration");
                Log4cplus.INFO_LogMessage(string.Format("Info: Delete agent values from Add/Remove programs"));
                // Both Add/Remove Programs records are attempted, whether or not the first removal
                // succeeds. Neither overwrites a failure of the folder or of the other record.
                if (!m_pPackDeviceManagementEngine.RemoveAgentClassicModeRecord())
                {
                    a_szErrorMsg = string.Format("Error Failed to delete agent from uninstall registry");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                }

                if (!m_pPackDeviceManagementEngine.RemoveAgentProxyPatchManagementRecord())
                {
                    a_szErrorMsg = string.Format("Error Failed to delete agent from uninstall registry");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                }


                Log4cplus.INFO_LogMessage(string.Format("Info: Finishes to uninstall the agent"));
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;

        }

        /// <summary>
        /// Runs Init and then ForceUninstallAgent. The process id -1 means no parent process is
        /// waited for. If this instance was already initialized, the path given here is ignored and
        /// the earlier path is used.
        /// </summary>
        public bool UninstallFromMsi(string a_szAgentInstallPath, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {
                l_bStatus = Init(a_szAgentInstallPath, -1, ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to init uninstall engine"));
                    l_bStatus = false;
                    goto L0;
                }

                l_bStatus = ForceUninstallAgent(ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to uninstall the agent"));
                    l_bStatus = false;
                }
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;

        }

        /// <summary>
        /// Partial cleanup: removes patch management, the embedded services, the remote service,
        /// the agent processes and the classic-mode Add/Remove Programs record. It leaves the main
        /// agent service, the registry keys and the install folder in place. The install folder is
        /// derived from the agent service binary path. Failures of the remote service, process and
        /// record steps are logged and cleared with Reset.
        /// </summary>
        public Error CleanUpForNewMSI()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_Error = new Error();
            String l_AgentPath = null;
            string l_szErrorMessage = null;
            try
            {
                // Get The agent path 
                l_Error = ExternalCallServiceControlInterface.GetServiceBinPath("FenbeRexAgent", ref l_AgentPath);
                if (!l_Error.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to get service bin path {0}", "FenbeRexAgent"));
                    l_Error.Reset();
                    // When the service path cannot be read, the folder of the running assembly is
                    // treated as the agent folder.
                    l_AgentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                }
                else
                {
                    // For a bin path of "C:\Agent\Agent.exe" in quotes, removing the quotes and
                    // trimming leaves C:\Agent\Agent.exe, and the next line reduces that to
                    // C:\Agent.
                    l_AgentPath = l_AgentPath.Replace("\"", "").Trim();
                    l_AgentPath = Path.GetDirectoryName(l_AgentPath);

                }
                Log4cplus.Persistent_LogMessage(string.Format("Runing Folder: {0}", l_AgentPath));
                

                // This method never calls WaitForStopProcess, so the process id given here plays
                // no part in it. Init's own message stays in l_szErrorMessage and is not part of
                // the returned Error.
                if(!Init(l_AgentPath,0,ref l_szErrorMessage))
                {
                    l_Error.SetError(0, string.Format("Failed to init the uninstall engine"));
                    Log4cplus.ERROR_LogMessage(l_Error.BuildErrorReport());
                    goto L0;
                }

                // Uninstall patch management
                l_Error = UninstallPatchManagementAgent(l_AgentPath, ref l_szErrorMessage);
                if (!l_Error.Success)
                {
                    Log4cplus.WARN_LogMessage("Failed to Uninstall patch management agent");

                }

                l_Error = this.UnInstallEmbeddedService();
                if (!l_Error.Success)
                {
                    Log4cplus.WARN_LogMessage("Failed to uninstall embedded service");

                }



                // Delete RCC Remote Service 
                if (ExternalCallServiceControlInterface.Uninstall("FenbeRexRCC Remote", ref l_szErrorMessage) == false)
                {
                    l_Error.SetError(Marshal.GetLastWin32Error(), string.Format("Failed to delete {0} servers, Error Description {1}", "FenbeRexRCC Remote", l_szErrorMessage));
                    Log4cplus.ERROR_LogMessage(l_Error.BuildErrorReport());
                    // send a warnning in case the service as been already deleted
                    l_Error.Reset();
                }

                // Kill processes 
                if (KillAgentProcesses(ref l_szErrorMessage) == false)
                {
                    l_Error.SetError(0, string.Format("Failed to kill agent processes Error Description {0}", l_szErrorMessage));
                    Log4cplus.ERROR_LogMessage(l_Error.BuildErrorReport());
                    l_Error.Reset();
                }



                // Only the classic-mode record is removed here; ForceUninstallAgent removes the
                // proxy patch management record as well.
                if (m_pPackDeviceManagementEngine.RemoveAgentClassicModeRecord() == false)
                {
                    l_Error.SetError(0, string.Format("Failed to delete agent icons"));
                    Log4cplus.ERROR_LogMessage(l_Error.BuildErrorReport());
                    l_Error.Reset();
                }


            }
            catch (Exception ex)
            {
                l_Error.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_Error.BuildErrorReport());
            }
        L0:
            Log4cplus.DEBUG_LogMessage("Leave");

            return l_Error;
        }

        #endregion

        #region Protected
        /// <summary>
        /// Returns false only when a handler throws; with no handlers it returns true. No caller in
        /// this class checks the result.
        /// </summary>
        protected bool ReportProgress(string a_szNewStats)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {
                // The null check skips the call when no handler is attached, because invoking a
                // null event delegate would throw.
                if (OnNewStatus != null)
                {
                    OnNewStatus(a_szNewStats);

                }
            }
            catch (Exception ex)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                l_bStatus = false;
            }

            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bStatus;
        }

        /// <summary>
        /// Creates the controller for the agent service name. The same instance is used for the
        /// status check in ApplyFeatureDevicePackOnAgent and is released in Dispose.
        /// </summary>
        protected bool GetAgentServiceController(ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {
                m_pAgentServiceController = new ServiceController("FenbeRexAgent");
                if (m_pAgentServiceController == null)
                {
                    a_szErrorMsg = string.Format("Error: Failed to find service controller:  {0}", "FenbeRexAgent");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    goto L0;
                }
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Reads Configuration\AgentConfigurationFile.xml under the given install path; for
        /// C:\Agent that is C:\Agent\Configuration\AgentConfigurationFile.xml. A config that is
        /// already loaded is kept. A missing file returns true with a null config. A load failure
        /// returns false and also clears the config.
        /// </summary>
        protected bool LoadAgentConfigFile(string a_szAgentInstallPath, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            bool l_bStatus = true;
            string l_szAgentConfigFilePath = null;
            try
            {
                // In case the config file is lode
                if (m_pAgentConfig != null)
                {
                    goto L0;
                }

                l_szAgentConfigFilePath = Path.Combine(a_szAgentInstallPath, "Configuration\\AgentConfigurationFile.xml");
                l_bStatus = File.Exists(l_szAgentConfigFilePath);
                if (!l_bStatus)
                {
                    m_pAgentConfig = null;
                    l_bStatus = true; // in case this sis a disable agent state 

                    goto L0;

                }

                // The config object comes from the CSingleton factory, which
                // SendServiceUninstalledMessage also calls to read the account.
                m_pAgentConfig = CSingleton<AgentConfig>.CreateInstance();
                l_pError = m_pAgentConfig.LoadConf(l_szAgentConfigFilePath);
                if (!l_pError.Success)
                {
                    a_szErrorMsg = string.Format("Error: Failed to read config file: {0}", l_szAgentConfigFilePath);
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    m_pAgentConfig = null;
                    goto L0;
                }


            }
            catch (Exception ex)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception Occurred, System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                l_bStatus = false;
                m_pAgentConfig = null;
                goto L0;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Returns true when the parent is skipped (-1), is not found, has already exited or exits
        /// within 5 seconds. It returns false only when the parent is still running after that wait
        /// or when an exception occurs.
        /// </summary>
        protected bool WaitForStopProcess(ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            Process l_pProcess = null;
            try
            {
                //In case parent uninstall Process ID is minus one if 

                if (m_iProcessID == -1)
                {
                    goto L0;
                }

                // Get the unistall process object
                foreach (Process l_pCurProcess in Process.GetProcesses())
                {
                    if (l_pCurProcess.Id == m_iProcessID)
                    {
                        l_pProcess = l_pCurProcess;
                        break;
                    }
                }

                // In case The parent process not found 
                // maybe because it's as been already finished or is non security desktop mode
                // necessary check would be done
                if (l_pProcess == null)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The process {0}, PID: {1}, Probably has allready gone down", "UnInstallAgentUtilities.exe", m_iProcessID));
                    goto L0;
                }

                // Check if the process is still running
                if (l_pProcess.HasExited)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The process {0}, PID: {1}, has allready exited gracefully", "UnInstallAgentUtilities.exe", m_iProcessID));
                    goto L0;
                }

                // Wait up to 5 seconds for the process to stop (polled: under Mono, WaitForExit on a process that is not our child returns false at once)
                if (!SpinWait.SpinUntil(() => { l_pProcess.Refresh(); return l_pProcess.HasExited; }, 5000))
                {
                    a_szErrorMsg = string.Format("Warning: The process {0}, hasn't stopped", "UnInstallAgentUtilities.exe");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    goto L0;
                }

            }
            catch (Exception ex)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception Occurred, System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                l_bStatus = false;
                goto L0;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Removing the main agent service is the only step that can fail this method. Failures to
        /// remove the remote service or to kill the processes are turned into warnings, and the
        /// method still returns true.
        /// </summary>
        protected bool DeleteAgentServices(ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {
                // Delete Agent Service
                l_bStatus = ExternalCallServiceControlInterface.Uninstall("FenbeRexAgent", ref a_szErrorMsg);

                if (!l_bStatus)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to delete agent servers control {0}", "FenbeRexAgent"));
                    l_bStatus = false;
                    goto L0;
                }
                // delete RCC Remote Service
                l_bStatus = ExternalCallServiceControlInterface.Uninstall("FenbeRexRCC Remote", ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.WARN_LogMessage(string.Format("Warning: Failed to delete agent servers control {0}", "FenbeRexRCC Remote"));

                    l_bStatus = true;
                }

                Process[] l_pArrayListProcess = Process.GetProcesses();
                // kill all agent processes 
                l_bStatus = KillAgentProcesses(ref a_szErrorMsg);
                if (!l_bStatus)
                {
                    Log4cplus.WARN_LogMessage(string.Format("Error: failed to kill agent processes"));
                    l_bStatus = true;
                }
            }
            catch (Exception ex)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception Occurred, System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                l_bStatus = false;
                goto L0;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Uses the enum-derived names set in the constructor. On failure a_szErrorMsg is set so
        /// callers can log the reason.
        /// </summary>
        protected bool KillAgentProcesses(ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {
                l_bStatus = ServiceControlNetInterface.KillProcessList(m_pAgentSubProcesses);
                if (!l_bStatus)
                {
                    a_szErrorMsg = string.Format("Error: Failed to kill agent process");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    goto L0;
                }

            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Copies the top-level files of the install folder's logs directory into an
        /// AgentBackupLogs folder next to the running assembly. It creates that folder when needed
        /// and overwrites copies that have the same name. A file that cannot be copied is logged
        /// and skipped. The method returns false only when creating the backup folder or listing
        /// the logs folder throws, for example when there is no logs folder.
        /// </summary>
        protected bool BackupAgentLogsFiles()
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            string l_szLogFolderPath = null;
            string l_szBackupLogFolderPath = null;
            string[] l_pLogsFilesPathVector = null;
            string l_szBackupLlogFilePath = null;
            string l_szLogFileName = null;
            try
            {

                // Build log directory path
                l_szLogFolderPath = Path.Combine(m_szAgentInstallPath, "logs");
                // get executing directory 
                l_szBackupLogFolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AgentBackupLogs");
                // Check if the backup folder is there 
                l_bStatus = Directory.Exists(l_szBackupLogFolderPath);
                if (!l_bStatus)
                {
                    Directory.CreateDirectory(l_szBackupLogFolderPath);
                    l_bStatus = true;
                }

                // Build list of logs file in 
                l_pLogsFilesPathVector = Directory.GetFiles(l_szLogFolderPath, "*.*", SearchOption.TopDirectoryOnly);
                Log4cplus.INFO_LogMessage(string.Format("Info: backup Agent Logs files from {0} into {1}, Total files that need to be backup {2} ", l_szLogFolderPath, l_szBackupLogFolderPath, l_pLogsFilesPathVector.Length));

                // Copy all of the log files into the backup 
                foreach (string l_szLogFilePath in l_pLogsFilesPathVector)
                {
                    l_szLogFileName = Path.GetFileName(l_szLogFilePath);
                    l_szBackupLlogFilePath = Path.Combine(l_szBackupLogFolderPath, l_szLogFileName);
                    try
                    {
                        // Try to copy the file 
                        File.Copy(l_szLogFilePath, l_szBackupLlogFilePath, true);
                        Log4cplus.INFO_LogMessage(string.Format("Info: Copy file {0} to {1}", l_szLogFilePath, l_szBackupLlogFilePath));

                    }
                    catch (Exception ex)
                    {

                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to copy file {0} into {1}, Sytem Error code {2}, System Description {3}",
                                                                        l_szLogFilePath, l_szBackupLlogFilePath, Marshal.GetLastWin32Error(), ex.Message));
                    }
                    // in case copy failed it's not will fail the process 
                }
            }
            catch (Exception ex)
            {

                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                l_bStatus = false;
            }
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Returns true only when the folder no longer exists after one of the attempts. With the
        /// constants: attempt 1 comes after 1000 ms, attempt 2 after 2000 ms, then
        /// DELETE_AGENT_FOLDER_MAX_RETRYS attempts after 3000 ms each, which makes three attempts
        /// in total.
        /// </summary>
        public bool DeleteAgentFolder(string a_szAgentInstallPath)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            bool l_bIsFolderDeleted = false;
            // The counter starts at 1 and is used only in log messages.
            int l_iCurrentRetry = DELETE_AGENT_FOLDER_MAX_RETRYS;
            try
            {
                // first try right after the parent process goes 
                l_bStatus = DeleteFolder(a_szAgentInstallPath, DELETE_AGENT_FOLDER_SLEEP_BEFORE_DELETE_AGENT_FOLDER, l_iCurrentRetry, ref l_bIsFolderDeleted);
                if (l_bStatus && l_bIsFolderDeleted)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The Folder {0} was delete after {1} retry", a_szAgentInstallPath, l_iCurrentRetry));
                    l_bStatus = true;
                    goto L0;
                }

                // second try try right after 2 second 
                l_iCurrentRetry++;
                l_bStatus = DeleteFolder(a_szAgentInstallPath, DELETE_AGENT_FOLDER_SLEEP_AFTER_FIRST_DELETE_RETRY, l_iCurrentRetry, ref l_bIsFolderDeleted);
                if (l_bStatus && l_bIsFolderDeleted)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The Folder {0} was delete after {1} retry", a_szAgentInstallPath, l_iCurrentRetry));
                    l_bStatus = true;
                    goto L0;
                }

                // Third till Max retry after Failure interval 
                l_iCurrentRetry++;
                for (int i = 0; i < DELETE_AGENT_FOLDER_MAX_RETRYS; i++)
                {
                    l_bStatus = DeleteFolder(a_szAgentInstallPath, DELETE_AGENT_FOLDER_FAILURE_INTERVAL, l_iCurrentRetry, ref l_bIsFolderDeleted);
                    if (l_bStatus && l_bIsFolderDeleted)
                    {
                        Log4cplus.INFO_LogMessage(string.Format("Info: The Folder {0} was delete after {1} retry", a_szAgentInstallPath, l_iCurrentRetry));
                        l_bStatus = true;
                        break;
                    }
                    // After a failed final attempt the counter is one past the attempts made, so
                    // the failure log subtracts one: three failed attempts leave it at 4, and the
                    // log reports 3.
                    l_iCurrentRetry++;
                }

                // Get Delete status
                if (!l_bStatus || !l_bIsFolderDeleted)
                {

                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to delete agent folder {0} after {1} retry", a_szAgentInstallPath, l_iCurrentRetry - 1));
                    l_bStatus = false;
                    goto L0;
                }

            }
            catch (Exception ex)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error: Exception Occurred, System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                l_bStatus = false;
                goto L0;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// The return value and the deletion result are separate. The method returns true whenever
        /// the sleep and the existence check run, and a_IsFolderDeleted tells whether the folder is
        /// gone. A folder that did not exist to begin with counts as deleted, because the failed
        /// delete is swallowed and the existence check then finds nothing.
        /// </summary>
        protected bool DeleteFolder(string a_szFolderPath, int a_iSleepTimeBeforeDelete, int a_iRetyTime, ref bool a_IsFolderDeleted)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {

                // Sleep for a_iSleepTimeBeforeDelete in order to combat the unfinished relations, processes 
                Log4cplus.INFO_LogMessage(string.Format("Info: Sleep for {0} milliseconds before Retry {1} to delete agent folder {2}", a_iSleepTimeBeforeDelete, a_iRetyTime, a_szFolderPath));
                Thread.Sleep(a_iSleepTimeBeforeDelete);


                try
                {
                    // A recursive delete can remove part of the tree and then throw; the existence
                    // check below still reports the folder as not deleted.
                    Directory.Delete(a_szFolderPath, true);

                }
                catch(Exception Ex)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to delete folder {0} Sysytem Error {1}, System Description {2}", a_szFolderPath,Marshal.GetLastWin32Error(),Ex.Message));
                }
                // Check status
                l_bStatus = Directory.Exists(a_szFolderPath);
                if (l_bStatus)
                {

                    Log4cplus.ERROR_LogMessage(string.Format("Error: The Folder {0} was not delete", a_szFolderPath));
                    l_bStatus = true;
                    a_IsFolderDeleted = false;
                }
                else
                {
                    Log4cplus.INFO_LogMessage(string.Format("Info: The Folder {0} was  delete", a_szFolderPath));
                    l_bStatus = true;
                    a_IsFolderDeleted = true;
                }

            }
            catch (Exception ex)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error: Exception Occurred, System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message));
                a_IsFolderDeleted = false;
                l_bStatus = false;
            }

            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Always runs the patch management uninstaller, even when detection says the agent is
        /// absent. The returned Error fails only when the uninstaller call fails or an exception
        /// occurs. a_szErrorMsg is also set to info or warning text on paths that succeed, so a
        /// non-empty message does not mean failure. The label sits inside the using block, so each
        /// goto still disposes the interface.
        /// </summary>
        protected Error UninstallPatchManagementAgent(string a_szAgentInstallPath, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            PatchManagementInterface l_pPatchManagmentInterface = null;
            string l_ProductGuid = null;
            string l_szPatchManagementAgentInstallPath = null;
            bool l_bPatchManagementAgentInstalle = false;
            try
            {
                using (l_pPatchManagmentInterface = new PatchManagementInterface())
                {
                    // Detect if patch management agent installed or not
                    l_pError = this.DetectIfPatchManagementAgentInstalled(ref l_bPatchManagementAgentInstalle);
                    if (!l_pError.Success)
                    {
                        Log4cplus.WARN_LogMessage("Failed to detect if patch management agent installed");
                        l_bPatchManagementAgentInstalle = false;
                        l_pError.Reset();
                    }


                    if (l_bPatchManagementAgentInstalle)
                    {
                        // Send remove patch management UI message 
                        ReportProgress(REMOVEE_PATCH_MANAGEMENT_UI_MESSAGE);
                    }
                    else
                    {
                        Log4cplus.INFO_LogMessage("The Patch Management is not Installed but the uninstall is trying to verified it by running the GFI uninstall in any case");
                    }


                    // Get the Patch Management Product GUID
                    l_pError = new ManagedToolLib().GetPatchManagementAgentMsiPath(a_szAgentInstallPath, ref l_ProductGuid);
                    if (!l_pError.Success)
                    {
                        l_ProductGuid = "{A0707C59-4B32-48B8-94ED-73BB68E1C569}";
                        Log4cplus.WARN_LogMessage(string.Format("Failed to get patch management agent msi path, using GFI product guid :{0}", l_ProductGuid));
                        l_pError.Reset();
                    }

                    // Get patch management install path in case exist
                    l_pError = ConfigurationHelper.GetPropertiesValue(m_pAgentConfig, "PatchManagementHandler",
                                                                        "PatchManagementAgentInstallPath", ref l_szPatchManagementAgentInstallPath);
                    if (!l_pError.Success || string.IsNullOrEmpty(l_szPatchManagementAgentInstallPath))
                    {
                        a_szErrorMsg = string.Format("Warning: Can not found patch management agent install path in config file");
                        Log4cplus.WARN_LogMessage("Can not found patch management agent install path in config file");
                        l_szPatchManagementAgentInstallPath = string.Empty;
                        l_pError.Reset();
                    }
                    else
                    {
                        Log4cplus.INFO_LogMessage(string.Format("Patch Management Agent Install Path: {0}", l_szPatchManagementAgentInstallPath));
                    }

                    // Delete patch management agent
                    l_pError = l_pPatchManagmentInterface.UnInstallPatchManagement(l_ProductGuid);
                    if (!l_pError.Success)
                    {
                        a_szErrorMsg = string.Format("Error: Failed to remove patch management");
                        Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                        goto L0;
                    }


                    // Check if patch management folder deleted
                    if (string.IsNullOrEmpty(l_szPatchManagementAgentInstallPath))
                    {
                        a_szErrorMsg = string.Format("Warning: no value for the patch management agent install path skip the check");
                        Log4cplus.WARN_LogMessage(a_szErrorMsg);
                        goto L0;

                    }

                    // A folder still present after a successful uninstaller run is reported as a
                    // warning, and the Error stays successful.
                    if (!Directory.Exists(l_szPatchManagementAgentInstallPath))
                    {
                        a_szErrorMsg = string.Format("Info: Patch Management Agent Install Path deleted");
                        Log4cplus.INFO_LogMessage(a_szErrorMsg);
                        goto L0;

                    }
                    a_szErrorMsg = string.Format("Warning: The patch management component was not remove properly");
                    Log4cplus.WARN_LogMessage(a_szErrorMsg);

                L0: ;
                }
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
                a_szErrorMsg = l_pError.BuildErrorReport();
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
            }
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;
        }

        /// <summary>
        /// Sets the flag to true only when the config names a patch management install path and
        /// that folder exists. If reading the config fails, it returns a failed Error with the flag
        /// false; the caller resets that Error and goes on anyway.
        /// </summary>
        protected Error DetectIfPatchManagementAgentInstalled(ref bool a_bPatchManagementAgentInstalled)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            string l_szPatchManagementAgentInstallPath = null;
            try
            {
                l_pError = ConfigurationHelper.GetPropertiesValue(m_pAgentConfig, "PatchManagementHandler",
                                                                    "PatchManagementAgentInstallPath", ref l_szPatchManagementAgentInstallPath);
                // Check if i get an error
                // but in this case the result is to uninstall anyway in order to make sure 
                if (!l_pError.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to Get Properties Value : Handler name: {0}, Propertyname: {1}", "PatchManagementHandler",
                                                              "PatchManagementAgentInstallPath"));
                    a_bPatchManagementAgentInstalled = false;
                }
                else if (string.IsNullOrEmpty(l_szPatchManagementAgentInstallPath))
                {
                    Log4cplus.INFO_LogMessage("The Patch Management Agent is not installed on the machine");
                    a_bPatchManagementAgentInstalled = false;
                }
                else if (!Directory.Exists(l_szPatchManagementAgentInstallPath))
                {
                    Log4cplus.INFO_LogMessage(string.Format("The Patch Management Agent foldre not exists {0},The Patch Management Agent is not installed on the machine", l_szPatchManagementAgentInstallPath));
                    a_bPatchManagementAgentInstalled = false;

                }
                else
                {
                    Log4cplus.INFO_LogMessage(string.Format("The Patch Management Agent foldre  {0},The Patch Management Agent installed on the machine", l_szPatchManagementAgentInstallPath));
                    a_bPatchManagementAgentInstalled = true;

                }

            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());
                a_bPatchManagementAgentInstalled = false;
            }
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;
        }

        /// <summary>
        /// Walks the engine names from EmbeddedServicesFactory. A service is removed only when its
        /// engine exists, reports it installed and passes the engine's second ownership check. The
        /// outcome of each attempted removal, success or failure, is posted to the server. Errors
        /// from a single service or from sending are logged and cleared, so the result fails only
        /// on an exception, which also skips the remaining services.
        /// </summary>
        public Error UnInstallEmbeddedService()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            
            try
            {

                //Get the installed Embedded engines from the repository

                ArrayList l_aEngineList = FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesFactory.GetEmbeddedServiceEnginesList();
                // foreach casts each ArrayList item to string; an item that is not a string throws
                // InvalidCastException, which the catch below handles.
                foreach (string l_szEmbeddedServiceName in l_aEngineList)
                {
                    ReportProgress(string.Format("Remove embedded service {0}", l_szEmbeddedServiceName));

                    FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines.IEmbeddedServicesEngine l_oEngine = FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesFactory.GenerateEmbeddedServiceEngine(l_szEmbeddedServiceName);
                    // A name for which the factory returns no engine is skipped.
                    if (l_oEngine != null)
                    {

                        FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO.EmbeddedServiceData installData = new FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO.EmbeddedServiceData();
                        // The same data object, holding this action value and the service name, is
                        // passed to both checks and to the uninstall call.
                        installData.Action = FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO.eEmbeddedServiceAction.EMBEDDED_SERVICE_INSTALL_ACTION;
                        installData.Name = l_szEmbeddedServiceName;

                        if (l_oEngine.IsEmbeddedServiceInstalled(installData))
                        {
                            if (l_oEngine.IsEmbeddedServiceInstalledByFenbeRex(installData))
                            {
                                Error l_pUnInstallError = null;
                                // Un Install the embedded service 
                                l_pUnInstallError = l_oEngine.UnInstallEmbeddedService(installData);
                                if (!l_pUnInstallError.Success)
                                {
                                    Log4cplus.ERROR_LogMessage(string.Format("Failed to uninstall the embeddedservice {0}", l_szEmbeddedServiceName));
                                }

                                // Send status to server 
                                l_pError = this.SendEmbeddedServiceUnInstalledMessage(l_szEmbeddedServiceName, l_pUnInstallError);
                                if (!l_pError.Success)
                                {
                                    Log4cplus.ERROR_LogMessage(string.Format("Failed to send the embeddedservice {0} uninstall message back to fenberex server", l_szEmbeddedServiceName));

                                    l_pError.Reset(); 
                                }
                            }


                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;
        }

        /// <summary>
        /// Builds an EmbeddedServicesResult with the machine id as sender, the configured account
        /// and the service name. It maps the uninstall Error to UNINSTALLED or FAILED and posts the
        /// result as UTF-8 JSON through SendEmbeddedServiceTaskResult. It reads m_pAgentConfig
        /// directly, so it needs a loaded config file.
        /// </summary>
        protected Error SendEmbeddedServiceUnInstalledMessage(string a_EmbeddeServiceName,Error a_UnInstalledStated)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            EmbeddedServicesResult l_EmbeddedServicesResult = null;

            string l_EmbeddedStateInJson;
            byte[] l_bArrEmbeddedStateInJson;

            ImplPostStructureEx l_pImplPostStructureEx=null;
            

            try
            {



                l_EmbeddedServicesResult = new FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO.EmbeddedServicesResult();
                this.getAssentId(l_EmbeddedServicesResult);
                l_EmbeddedServicesResult.Account = m_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.Account;
                l_EmbeddedServicesResult.EmbeddedServiceVersion = null;
                l_EmbeddedServicesResult.ExtData = null;
                l_EmbeddedServicesResult.Name = a_EmbeddeServiceName;
                l_EmbeddedServicesResult.ServerLogID = 0;
                
                if (a_UnInstalledStated.Success)
                {
                    l_EmbeddedServicesResult.State = FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO.EmbeddedServicesState.EMBEDDED_SERVICES_UNINSTALLED;
                    l_EmbeddedServicesResult.ErrorDescription = null;
                }
                else
                {
                    l_EmbeddedServicesResult.State = FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO.EmbeddedServicesState.EMBEDDED_SERVICES_FAILED;
                    // A service Foo that failed with description D produces "The Embedded Service
                    // Foo uninstall have failed, Description D".
                    l_EmbeddedServicesResult.ErrorDescription = string.Format("The Embedded Service {0} uninstall have failed, Description {1}", a_EmbeddeServiceName, a_UnInstalledStated.FenbeRexErrorDescription);

                }


                // Serialize data to json string
                l_EmbeddedStateInJson = JsonConvert.SerializeObject(l_EmbeddedServicesResult);

                // Convert the string to byte array 
                l_bArrEmbeddedStateInJson = Encoding.UTF8.GetBytes(l_EmbeddedStateInJson);


                // Set The Implpost parameters
                l_pImplPostStructureEx = new ImplPostStructureEx();
                l_pImplPostStructureEx.m_ActionDescription = "addonsConsume";
                l_pImplPostStructureEx.m_AddRdsNameToUrlTail = true;
                l_pImplPostStructureEx.m_bForceSendRequestInDisableAgentState = false;
                l_pImplPostStructureEx.m_bPost = true;
                l_pImplPostStructureEx.m_bUseRds = true;
                l_pImplPostStructureEx.m_ContentType = "application/json";
                l_pImplPostStructureEx.m_HandlerData = l_bArrEmbeddedStateInJson;
                l_pImplPostStructureEx.m_ServletName = "addonsConsume";
                // For a service named Foo the tail is /Foo/installEmbeddedServicesResult.
                l_pImplPostStructureEx.m_UrlTail = string.Format("/{0}/installEmbeddedServicesResult", l_EmbeddedServicesResult.Name);
                l_pImplPostStructureEx.PostFinalizeOperationDelegate = null;
                l_pImplPostStructureEx.SessionID = 0;
                
                l_pError = this.SendEmbeddedServiceTaskResult(l_pImplPostStructureEx);



                if (!l_pError.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to send embedded service task result");
                }

            }
            catch (Exception ex)
            {

                l_pError.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());
            }


            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;

        }

        /// <summary>
        /// Public entry point that initializes this instance from the agent service path in the
        /// same way as CleanUpForNewMSI. It then posts an activity log entry of type Deployment,
        /// protocol version 1, carrying a_Message. The entry is serialized to XML in memory and
        /// sent to the activityLogEntry servlet with no URL tail.
        /// </summary>
        public Error SendServiceUninstalledMessage(string a_Message)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            byte[] l_bArrActivityLog = null;

            ImplPostStructureEx l_pImplPostStructureEx = null;
            XmlSerializer l_pXmlSerializer = null;
            MemoryStream l_pMemoryStream = null;
            activityLogEntry l_pActiveLogEntry = null;
            AgentConfig l_pAgentConfig = null;
            EmbeddedServicesResult l_EmbeddedServicesResult = null;

            string l_szAgentServicePath = string.Empty;
            string l_szAgentInstallPath = string.Empty;
            string l_szErrorMsg = string.Empty;
            
            try
            {
                // Get The agent service name path
                l_pError = ExternalCallServiceControlInterface.GetServiceBinPath("FenbeRexAgent", ref l_szAgentServicePath);
                if (!l_pError.Success)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Failed to get service bin path {0}", "FenbeRexAgent"));
                    l_pError.Reset();
                    l_szAgentInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                }
                else
                {
                    l_szAgentServicePath = l_szAgentServicePath.Replace("\"", "").Trim();
                    l_szAgentInstallPath = Path.GetDirectoryName(l_szAgentServicePath);

                }
                Log4cplus.Persistent_LogMessage(string.Format("Runing Folder: {0}", l_szAgentInstallPath));

                // Init is needed before getAssentId below, because that reads m_pAgentConfig. An
                // instance that was already initialized keeps its earlier path.
                if (!Init(l_szAgentInstallPath, 0, ref l_szErrorMsg))
                {
                    l_pError.SetError(0, string.Format("Failed to init the uninstall engine"));
                    Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());
                    goto L0;
                }



                l_EmbeddedServicesResult = new EmbeddedServicesResult();
                this.getAssentId(l_EmbeddedServicesResult);

                
                // The account is read from the CSingleton config instance rather than from
                // m_pAgentConfig.
                l_pAgentConfig = CSingleton<AgentConfig>.CreateInstance();

                // Create activity log entrey object 
                l_pActiveLogEntry = new activityLogEntry();
                l_pActiveLogEntry.AssetId = l_EmbeddedServicesResult.SenderID;
                l_pActiveLogEntry.AccountId = l_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.Account;
                l_pActiveLogEntry.Description = a_Message;
                l_pActiveLogEntry.ProtocolVersion = 1;
                l_pActiveLogEntry.Type = "Deployment";

                // Serialize Log entrey to xml 
                l_pXmlSerializer = new XmlSerializer(typeof(activityLogEntry));
                using (l_pMemoryStream = new MemoryStream())
                {
                    l_pXmlSerializer.Serialize(l_pMemoryStream, l_pActiveLogEntry);
                    // ToArray copies the stream contents into a new array, so the bytes stay
                    // usable after the stream is disposed at the end of the using block.
                    l_bArrActivityLog = l_pMemoryStream.ToArray();
                }

                // Set The Implpost parameters
                l_pImplPostStructureEx = new ImplPostStructureEx();
                l_pImplPostStructureEx.m_ActionDescription = "activityLogEntry";
                l_pImplPostStructureEx.m_AddRdsNameToUrlTail = true;
                l_pImplPostStructureEx.m_bForceSendRequestInDisableAgentState = false;
                l_pImplPostStructureEx.m_bPost = true;
                l_pImplPostStructureEx.m_bUseRds = true;
                l_pImplPostStructureEx.m_ContentType = "application/xml";
                l_pImplPostStructureEx.m_HandlerData = l_bArrActivityLog;
                l_pImplPostStructureEx.m_ServletName = "activityLogEntry";
                l_pImplPostStructureEx.m_UrlTail = null;
                l_pImplPostStructureEx.PostFinalizeOperationDelegate = null;
                l_pImplPostStructureEx.SessionID = 0;

                l_pError = this.SendEmbeddedServiceTaskResult(l_pImplPostStructureEx);



                if (!l_pError.Success)
                {
                    Log4cplus.ERROR_LogMessage("Failed to send embedded service task result");
                }
                


            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());
            }

        L0:
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;
        }

        /// <summary>
        /// Picks the machine id entry whose name equals the configured id type and copies its value
        /// into SenderID, stopping at the first match. For example, type typeB with entries typeA
        /// and typeB gives the value of the typeB entry. With no match, SenderID keeps whatever it
        /// held before.
        /// </summary>
        private void getAssentId(EmbeddedServicesResult l_EmbeddedServicesResult)
        {
            foreach (MachineIdMethod oMethod in m_pAgentConfig.m_AgentCommunication.m_oAgentSettingsConfig.m_oMachineIdConfig.m_oHandlerPropertyList)
            {
                if (oMethod.name == m_pAgentConfig.m_AgentCommunication.m_oAgentSettingsConfig.m_oMachineIdConfig.type)
                {
                    l_EmbeddedServicesResult.SenderID = oMethod.value;
                    break;
                }
            }
        }

        /// <summary>
        /// True when the RDS network parameters carry a non-empty URL; this decides which parameter
        /// set SetupNetworkParameters applies.
        /// </summary>
        private bool useRDS()
        {
            return (!String.IsNullOrEmpty(m_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexRdsNetworkParameters.URL));
        }

        /// <summary>
        /// Fills the configuration object that is passed in. When useRDS is true it gets the RDS
        /// parameters and the configured RDS name. Otherwise it gets the server parameters, a fixed
        /// display name and both RDS flags set to false.
        /// </summary>
        private void SetupNetworkParameters(CurrentServerRDSConf a_CurrentServerRDSConf)
        {
            if (this.useRDS())
            {
                
                // Setting the network parameters to Rds.
                a_CurrentServerRDSConf.SetNetworkParameters(m_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexRdsNetworkParameters);
                a_CurrentServerRDSConf.m_UseRds = true;
                a_CurrentServerRDSConf.m_RdsConfigured = true;
                a_CurrentServerRDSConf.m_CurrentRdsName = m_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexRdsName;
            }
            else
            {

                //  Setting the network parameters to FenbeRex Server.
                a_CurrentServerRDSConf.SetNetworkParameters(m_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexServerNetworkParameters);
                a_CurrentServerRDSConf.m_UseRds = false;
                a_CurrentServerRDSConf.m_RdsConfigured = false;
                a_CurrentServerRDSConf.m_CurrentRdsName = "FenbeRex Server";
            }
        }

        /// <summary>
        /// Shared by both server messages. Each call creates a new PostToServerMsgQ, initializes
        /// it, applies the settings built by SetupNetworkParameters, refreshes the server URL and
        /// only then posts. A failed Init returns an error before any settings are applied, and a
        /// false return from PostToServer becomes a failed Error.
        /// </summary>
        protected Error SendEmbeddedServiceTaskResult(ImplPostStructureEx a_ImplPostStructureEx)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            PostToServerMsgQ l_pPostToServerMsgQ = null;
            CurrentServerRDSConf l_pCurrentServerRDSConf = null;


            try
            {

                l_pPostToServerMsgQ = new PostToServerMsgQ();
                if (!l_pPostToServerMsgQ.Init())
                {
                    l_pError.SetError(0, "Failed to init Post To Server MsgQ");
                    Log4cplus.ERROR_LogMessage("Failed to init Post To Server MsgQ");
                    goto L0;

                }

                l_pCurrentServerRDSConf = new CurrentServerRDSConf();
                this.SetupNetworkParameters(l_pCurrentServerRDSConf);

                l_pPostToServerMsgQ.FlipServerCommunicationSettings(ref l_pCurrentServerRDSConf);
                l_pPostToServerMsgQ.CheckAndCopyNewHttpServerUrl();
                if (!l_pPostToServerMsgQ.PostToServer(a_ImplPostStructureEx))
                {
                    l_pError.SetError(0, "Failed to post Json result to the fenberex server");
                }


            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());

            }

        L0:
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;
        }

        /// <summary>
        /// Opens the settings key only to check that it exists; a missing key returns success
        /// without deleting anything. The handle is closed before DeleteSubKeyTree, so this method
        /// holds no open handle on the key it deletes. The finally block closes the handle if it is
        /// still open when an exception occurs.
        /// </summary>
        protected Error DeleteMsiRegistryKeys()
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            Error l_pError = new Error();
            RegistryKey l_pRegistryKey = null;

            try
            {

                l_pRegistryKey = Registry.LocalMachine.OpenSubKey(AGENT_SETTING_REGISTRY_PATH, true);
                // in case the agent setting registry is not found 
                if (l_pRegistryKey == null)
                {
                    Log4cplus.INFO_LogMessage(string.Format("The agent setting regsitry is not found {0}", AGENT_SETTING_REGISTRY_PATH));
                    goto L0;
                }

                l_pRegistryKey.Close();
                l_pRegistryKey = null;
                Registry.LocalMachine.DeleteSubKeyTree(AGENT_SETTING_REGISTRY_PATH);
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());

                goto L0;
            }
            finally
            {
                if (l_pRegistryKey != null)
                {
                    l_pRegistryKey.Close();
                    l_pRegistryKey = null;
                }
            }
        L0:

            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_pError;
        }
        #endregion

        #region private
        /// <summary>
        /// Replaces m_pAgentUpdateParameters on every call with a single operation entry and
        /// Uninstall set to 1. ClassicUninstall maps to CLASSIC_AGENT_MODE and
        /// ProxyPatchManagementUninstall maps to PATCH_PROXY_AGENT_MODE, compared without regard to
        /// case. Any other text fails and leaves SelectFeatureOperation at its default value.
        /// </summary>
        protected bool BuildAgentUpdateParameters(string a_szFeatureDevicePackType, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {

                m_pAgentUpdateParameters = new AgentUpdateParameters();
                m_pAgentUpdateParameters.RequiredAgentOperation = new AgentTypes[1];
                m_pAgentUpdateParameters.RequiredAgentOperation[0] = new AgentTypes();
                m_pAgentUpdateParameters.Uninstall = 1; // In uninstall mode

                if (a_szFeatureDevicePackType.ToLower() == "ClassicUninstall".ToLower())
                {
                    m_pAgentUpdateParameters.RequiredAgentOperation[0].SelectFeatureOperation = AgentTypesSelectFeatureOperation.CLASSIC_AGENT_MODE;
                }
                else if (a_szFeatureDevicePackType.ToLower() == "ProxyPatchManagementUninstall".ToLower())
                {
                    m_pAgentUpdateParameters.RequiredAgentOperation[0].SelectFeatureOperation = AgentTypesSelectFeatureOperation.PATCH_PROXY_AGENT_MODE;
                }
                else
                {
                    a_szErrorMsg = string.Format("Error: Unsupported  feature device pack type: {0}", a_szFeatureDevicePackType);
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    goto L0;
                }

            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }

        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// When the agent service is running or starting, the change is handed to it as a file in
        /// its PackManagerUpdater folder. Otherwise the pack engine writes the change directly into
        /// the agent config. Reading Status throws for a service that cannot be queried, and the
        /// catch turns that into false.
        /// </summary>
        protected bool ApplyFeatureDevicePackOnAgent(FeatureDevicePackManagerEngine.RequiredAgentActionAfterFeatureChange a_eRequiredAgentActionAfterFeatureChange, ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            try
            {

                // In case the agent is up and running 
                if (m_pAgentServiceController.Status == ServiceControllerStatus.Running || m_pAgentServiceController.Status == ServiceControllerStatus.StartPending)
                {
                    Log4cplus.INFO_LogMessage(
                            string.Format("Info: Start to apply feature command {0} on running agent",
                                           Enum.GetName(typeof(FeatureDevicePackManagerEngine.RequiredAgentActionAfterFeatureChange),
                                                    a_eRequiredAgentActionAfterFeatureChange)));

                    // save the feature device pack in agent listener folder
                    l_bStatus = SaveFeatureDevicePackInAgentFolder(ref a_szErrorMsg);
                    if (!l_bStatus)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to save feature device pack in agent folder"));
                        l_bStatus = false;
                    }

                    goto L0;
                }

                // In case the agent is not running 
                Log4cplus.INFO_LogMessage(string.Format("Info: Start to apply feature command {0} on non running agent",
                                       Enum.GetName(typeof(FeatureDevicePackManagerEngine.RequiredAgentActionAfterFeatureChange),
                                                a_eRequiredAgentActionAfterFeatureChange)));

                // apply on current agent installation 
                l_bStatus = m_pPackDeviceManagementEngine.ApplyDeviceInConfig(a_eRequiredAgentActionAfterFeatureChange, null);
                if (!l_bStatus)
                {
                    a_szErrorMsg = string.Format("Error: Failed to Apply feature device pack in agent config file");
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    goto L0;
                }
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bStatus;
        }

        /// <summary>
        /// Writes m_pAgentUpdateParameters as XML to a new file in the PackManagerUpdater folder
        /// under the install path, and fails when that folder is absent. The file name is a random
        /// number from 0 to 99 followed by _AgentUpdateModuleParam.xml, for example
        /// 42_AgentUpdateModuleParam.xml. FileMode.Create replaces any file that already has that
        /// name.
        /// </summary>
        protected bool SaveFeatureDevicePackInAgentFolder(ref string a_szErrorMsg)
        {
            // Prologue block
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bStatus = true;
            string l_szLisetingFileName = null;
            string l_szListingFolder = null;
            string l_szListingFilePath = null;
            Random l_pRandom = null;
            XmlSerializer l_pXmlSerializer = null;
            FileStream l_pFileStream = null;
            try
            {

                // Check agent lisetning folder is up 
                l_szListingFolder = Path.Combine(m_szAgentInstallPath, "PackManagerUpdater");
                l_bStatus = Directory.Exists(l_szListingFolder);
                if (!l_bStatus)
                {
                    a_szErrorMsg = string.Format("Error: The agent listening not found {0}", l_szListingFolder);
                    Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                    l_bStatus = false;
                    goto L0;
                }

                // Create listing file name
                l_pRandom = new Random();
                l_szLisetingFileName=string.Format("{0}_{1}",l_pRandom.Next(100),"AgentUpdateModuleParam.xml");

                // Build listing file path 
                l_szListingFilePath = Path.Combine(l_szListingFolder, l_szLisetingFileName);

                Log4cplus.INFO_LogMessage(string.Format("Info:  **********> Create new feature pack file  in folder {0}", l_szListingFilePath));

                // Serialize feature device pack into xml file 
                l_pXmlSerializer = new XmlSerializer(typeof(AgentUpdateParameters));
                using (l_pFileStream = new FileStream(l_szListingFilePath, FileMode.Create, FileAccess.Write))
                {
                    l_pXmlSerializer.Serialize(l_pFileStream, m_pAgentUpdateParameters);
                }
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), ex.Message);
                Log4cplus.ERROR_LogMessage(a_szErrorMsg);
                l_bStatus = false;
            }
        L0:
            // Epilogue block
            Log4cplus.DEBUG_LogMessage("Leave");


            return l_bStatus;
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Releases only the service controller created in Init; the finalizer calls this as well.
        /// </summary>
        public void Dispose()
        {
            if (m_pAgentServiceController != null)
            {
                m_pAgentServiceController.Dispose();
            }
        }
        #endregion
    }
}
