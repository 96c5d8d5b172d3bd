/*
 * Command-line entry point for an agent uninstaller that logs its arguments and then dispatches on
 * the first argument to one of three paths. "/c" hands off to a preparation step that copies the
 * process to a temp folder. "CleanMSI" removes third-party components and, when the agent's config
 * asks for it, reports the uninstall to the server. Any other first argument is parsed as
 * positional arguments that choose a quiet or a GUI uninstall, followed by an uninstalled message.
 * Each helper catches its own exceptions, logs them and returns false, so failures travel back as
 * booleans or Error objects rather than as thrown exceptions.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using FenbeRex.SAInfrastructure.Error;
using FenbeRex.SAInfrastructure;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using FenbeRex.SAEmbeddedServices.AgentOperationUtility;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using FenbeRex.SAEmbeddedServices.AgentManagement;
using FenbeRex.SAAgentCommon;
using System.ServiceProcess;

namespace UnInstallAgentUtilities
{
    /// <summary>
    /// Static-only entry class; every method below is called, directly or indirectly, from Main.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The logger is initialised first, so every later step, including the exception handlers,
        /// can write to it. The final success flag is only logged; Main returns void, so the
        /// outcome is not passed back as an exit code.
        /// </summary>
        static void Main(string[] args)
        {
            bool l_bReturnValue = true;
            string l_szArguments = null;
            string l_szUserAndDomainNameForLogging = null;

            try
            {
                Log4cplus.InitLogger();
                Log4cplus.DEBUG_LogMessage("Enter");
                ManagedToolLib l_objManagedToolLib = new ManagedToolLib();
                // Builds a user and domain description for the log; it is written only when the
                // call yields a non-empty string.
                l_objManagedToolLib.BuildLogInInformationforLog(ref l_szUserAndDomainNameForLogging);
                if (!String.IsNullOrEmpty(l_szUserAndDomainNameForLogging))
                {
                    Log4cplus.INFO_LogMessage(l_szUserAndDomainNameForLogging);
                }

                // With no arguments nothing is attempted. This guard is also what allows
                // AnalysisCommadLine to read a_args[0] without a length check.
                if (args.Length == 0)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: no  input parameters, can not uninstall the agent"));
                    l_bReturnValue = false;
                }
                else
                {
                    l_szArguments = String.Format("Info: \n\n==========>Starting uninstall prorocess<==========\nWith the follow input arguments:\n");

                    // Joins all arguments with a trailing space each, so the log records the exact
                    // invocation, e.g. "/c Full C:\Agent ".
                    foreach (string argument in args)
                    {
                        l_szArguments += String.Format("{0} ", argument);
                    }// End foreach

                    Log4cplus.INFO_LogMessage(l_szArguments);


                    // All dispatching and real work happen here; the boolean that comes back only
                    // decides which closing message is logged.
                    l_bReturnValue = AnalysisCommadLine(args);
                    if (!l_bReturnValue)
                    {
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to analysis command line"));
                        l_bReturnValue = false;
                    }
                    else if (l_bReturnValue)
                    {
                        l_szArguments = String.Format("Info: ==========> Complete uninstall successfully <==========");
                        Log4cplus.INFO_LogMessage(l_szArguments);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the last Win32 error code next to the exception message; that code is
                // whatever the thread last recorded and may not relate to this exception.
                Log4cplus.ERROR_LogMessage(String.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                l_bReturnValue = false;
            } // End try
            finally
            {
                // Closing the logger sits in its own try with an empty catch, so a failure while
                // shutting down logging cannot escape Main.
                try
                {
                    Log4cplus.DEBUG_LogMessage("Leave");
                    Log4cplus.Close();
                }
                catch (Exception)
                {
                }
            } // End finally
        } // End Main
        /// <summary>
        /// Chooses the uninstall path from the first argument, compared case-insensitively via
        /// ToLower. The result is the Success flag of whichever Error object was set or assigned
        /// last, so in a branch with several steps only the latest result counts.
        /// </summary>
        private static bool AnalysisCommadLine (string[] a_args)
        {
            Error l_objError = new Error();
            bool l_bQuietMode = false;
            string l_szReportProgressParametersFilePath = null;
            string l_szUnInstallType = null;
            int l_iParentProcessId = 0;
            string l_szAgentInstallationPath = null;
            string l_szTempConfigPath = null;
            string l_szOperation = string.Empty;
            // Stays 0, so the mode keyword is always read from the first argument.
            int l_iIndex = 0;
            UninstallAgentEngine l_objUninstallAgentEngine = null;
            AgentConfig l_objAgentConfig;

            try
            {
                l_objUninstallAgentEngine = new UninstallAgentEngine();
                // "/c" mode: the preparation helper reads the remaining positional arguments
                // itself and does no uninstall here; only its failure is recorded in l_objError.
                if (a_args[l_iIndex].ToLower() == "/c".ToLower())
                {
                    Log4cplus.INFO_LogMessage(String.Format("The uninstall agent process will copy it self into temp folder before start to uninstall the agent"));
                    if (!PrepareUninstallAgentEnvironment(a_args))
                    {
                        l_objError.SetError(0, "Failed to prepare uninstall agent environment");
                        Log4cplus.ERROR_LogMessage(l_objError.BuildErrorReport());
                    }
                }
                else if (a_args[l_iIndex].ToLower() == "CleanMSI".ToLower()) // cleanup because something went wrong during the installation of the new Agent's MSI
                {
                    Log4cplus.INFO_LogMessage("The uninstall agent process will remove only the 3Party components before the new MSI script run");
                    // A cleanup failure is logged but does not stop the config update below. If a
                    // later call reassigns l_objError, the cleanup failure no longer affects the
                    // returned status.
                    l_objError = l_objUninstallAgentEngine.CleanUpForNewMSI();
                    if (!l_objError.Success)
                    {
                        Log4cplus.ERROR_LogMessage("Failed to cleanup for new msi");
                    }
                    PreparationForUninstallAgent l_objPreparationForUninstallAgent = new PreparationForUninstallAgent();
                    // The config path is built from the installed agent's folder, so a failure
                    // here skips the config load and the server message, leaving the cleanup
                    // result as the returned status.
                    if (!l_objPreparationForUninstallAgent.GetCurretAgentPath(ref l_szAgentInstallationPath))
                    {
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to get agent current path"));
                    }
                    else
                    {
                        l_szTempConfigPath =  System.IO.Path.Combine(l_szAgentInstallationPath, "Configuration\\AgentConfigurationFile.xml");
                        Log4cplus.Persistent_LogMessage(String.Format("l_TempConfigPath = {0}", l_szTempConfigPath));
                        // Loads the shared AgentConfig singleton from the installed agent's
                        // configuration file before updateConfigFile runs.
                        l_objAgentConfig = CSingleton<AgentConfig>.CreateInstance();
                        l_objError = l_objAgentConfig.LoadConf(l_szTempConfigPath);
                        if (!l_objError.Success)
                        {
                            Log4cplus.ERROR_LogMessage("Error: Failed to load config file");
                        }
                        else
                        {
                            // Update config file with parameter that indicate we came from MSI
                            PreparationForUninstallAgent.updateConfigFile(l_szTempConfigPath, ref l_szOperation);
                            // updateConfigFile fills l_szOperation. The server is notified only
                            // for the exact, case-sensitive value "UninstallAgentFromMsi";
                            // otherwise the load result stays as the returned status.
                            if (l_szOperation.Equals("UninstallAgentFromMsi"))
                            {
                                l_objError = l_objUninstallAgentEngine.SendServiceUninstalledMessage("Agent un-deployed from the host machine using MSI");
                            }
                        }
                    }
                    
                }
                else
                {
                    Log4cplus.INFO_LogMessage(String.Format("The uninstall agent process analyzes input args to know how to uninstall the agent"));
                    // Parses the positional arguments into the locals declared above. On failure
                    // neither uninstall mode runs.
                    if (!ParseCommandLineArgs(a_args, ref l_szUnInstallType, ref l_bQuietMode, ref l_szAgentInstallationPath , ref l_iParentProcessId, ref l_szReportProgressParametersFilePath))
                    {
                        l_objError.SetError(0, "Failed to parse command line args");
                        Log4cplus.ERROR_LogMessage(l_objError.BuildErrorReport());
                    }
                    else if (l_bQuietMode)
                    {
                        Log4cplus.INFO_LogMessage(String.Format("The uninstall agent process will uninstall the agent without any GUI"));
                        
                        if (!UnInstallAgentQuietMode(l_szUnInstallType, l_szAgentInstallationPath, l_iParentProcessId, l_szReportProgressParametersFilePath ))
                        {
                            l_objError.SetError(0, "Failed to uninstall agent in quiet mode");
                            Log4cplus.ERROR_LogMessage(l_objError.BuildErrorReport());
                        }
                        else
                        {
                            // Takes the AgentConfig singleton so that the RDS name can go into the
                            // message; nothing loads a config file on this path first.
                            l_objAgentConfig = CSingleton<AgentConfig>.CreateInstance();
                            // The returned status comes from sending this message, not from the
                            // uninstall itself, which has already succeeded at this point.
                            l_objError = l_objUninstallAgentEngine.SendServiceUninstalledMessage(String.Format("Agent un-deployed by RDS '{0}'", ConfigurationHelper.GetRdsName(l_objAgentConfig)));
                        }
                    } // End else if l_bQuietMode
                    else
                    {
                        Log4cplus.INFO_LogMessage(String.Format("The uninstall agent process will uninstall the agent using GUI"));
                        // The GUI path receives no report-progress file path, even when one was
                        // parsed.
                        if (!UnInstallAgentUserInterfaceMode(l_szUnInstallType,l_szAgentInstallationPath,l_iParentProcessId))
                        {
                            l_objError.SetError(0, "Failed to uninstall agent in user interface mode");
                            Log4cplus.ERROR_LogMessage(l_objError.BuildErrorReport());
                        }
                        else
                        {
                            Log4cplus.Persistent_LogMessage(String.Format("Send Uninstall Log to the server"));
                            // As in quiet mode, the method's return value comes from this send
                            // result.
                            l_objError = l_objUninstallAgentEngine.SendServiceUninstalledMessage("Agent manually un-deployed from the host machine");
                        }
                    } // End else 
                } // End else
            } // End Try
            catch (Exception e)
            {
                // Exceptions, including an index error from a_args[0], become the returned Error
                // status rather than propagating to Main.
                l_objError.SetError(e);
                Log4cplus.ERROR_LogMessage(l_objError.BuildErrorReport());
            } // End catch
            
            return l_objError.Success;
        } // End AnalysisCommadLine
        /// <summary>
        /// Reads the "/c" mode's positional arguments and hands them to
        /// PreparationForUninstallAgent. It returns false when that call fails or when any argument
        /// access throws.
        /// </summary>
        private static bool PrepareUninstallAgentEnvironment(string[] a_args)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bReturnValue = true;
            PreparationForUninstallAgent l_objPreparationForUninstallAgent = null;
            string l_szReportProgressParametersFilePath = null;
            string l_szUnInstallType = null;
            string l_szAgentInstallationPath = null;
            try
            {
                l_objPreparationForUninstallAgent = new PreparationForUninstallAgent();
                // The report-progress file argument is read only when the argument count reaches
                // the number of members of UnUnInstallAgentCopyMode; otherwise null is passed on.
                if (a_args.Length >= Enum.GetValues(typeof(UnUnInstallAgentCopyMode)).Length)
                {
                    l_szReportProgressParametersFilePath = a_args[(Int32)UnUnInstallAgentCopyMode.COPY_REPORT_PROGRESS_PARAM_FILE_ARG_INDEX];

                    Log4cplus.INFO_LogMessage(String.Format("Info: Report progress parameters file path {0}", l_szReportProgressParametersFilePath));
                }
                else
                {
                    l_szReportProgressParametersFilePath = null;
                    Log4cplus.INFO_LogMessage(String.Format("Info: no report progress url value"));
                }

                // The uninstall type and installation path are read without a length check. Too
                // few arguments cause an IndexOutOfRangeException, which the catch turns into
                // false.
                l_szUnInstallType = a_args[(Int32)UnUnInstallAgentCopyMode.COPY_UNINSTALL_TYPE_ARG_INDEX];
                l_szAgentInstallationPath = a_args[(Int32)UnUnInstallAgentCopyMode.COPY_AGENT_INSTALLATION_PATH_ARG_INDEX];
                
                l_bReturnValue = l_objPreparationForUninstallAgent.PrepareUninstallAgentEnvironment(l_szUnInstallType, l_szAgentInstallationPath, l_szReportProgressParametersFilePath);
                if (!l_bReturnValue)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to prepare uninstall agent environment"));
                }

            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                l_bReturnValue = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bReturnValue;
        } // End PrepareUninstallAgentEnvironment
        /// <summary>
        /// Fills the caller's ref variables from positional arguments whose indices come from
        /// UnUnInstallAgentRunningMode. It returns false when the parent process id is not an
        /// integer or when an index is out of range, in which case later ref values may still hold
        /// their earlier contents.
        /// </summary>
        private static bool ParseCommandLineArgs(string[] a_args, ref string a_szUnInstallType, ref bool a_bQuietMode, ref string a_szAgentInstallationPath
            , ref int a_iParentProcessId, ref string a_szReportProgressParametersFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bReturnValue = true;

            try
            {
                a_szUnInstallType = a_args[(Int32)UnUnInstallAgentRunningMode.UNINSTALL_TYPE_ARG_INDEX];
                // Quiet mode is set only when this argument equals "QuietMode" ignoring case; any
                // other value, such as "Quiet", selects the GUI path.
                if (a_args[(Int32)UnUnInstallAgentRunningMode.QUIET_MODE_ARG_INDEX].ToLower() == "QuietMode".ToLower())
                {
                    a_bQuietMode = true;
                }
                else
                {
                    a_bQuietMode = false;
                }
                a_szAgentInstallationPath = a_args[(Int32)UnUnInstallAgentRunningMode.AGENT_INSTALLATION_PATH_ARG_INDEX];
                // TryParse accepts "1234" as 1234. For "abc" it returns false and sets the id to
                // 0, and the report-progress path is then left untouched.
                l_bReturnValue = Int32.TryParse(a_args[(Int32)UnUnInstallAgentRunningMode.PARENT_PROCESS_ID_ARG_INDEX], out a_iParentProcessId);
                if (!l_bReturnValue)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to parse parent process id {0}", a_args[(Int32)UnUnInstallAgentRunningMode.PARENT_PROCESS_ID_ARG_INDEX]));
                }
                else
                {
                    // The report-progress file argument is optional: it is read only when the
                    // argument count reaches the number of members of UnUnInstallAgentRunningMode.
                    if (a_args.Length >= Enum.GetValues(typeof(UnUnInstallAgentRunningMode)).Length)
                    {
                        a_szReportProgressParametersFilePath = a_args[(Int32)UnUnInstallAgentRunningMode.REPORT_PROGRESS_PARAM_FILE_ARG_INDEX];

                        Log4cplus.INFO_LogMessage(String.Format("Info: Report progress parameters file path {0}", a_szReportProgressParametersFilePath));
                    }
                    else
                    {
                        // With no report-progress argument the ref parameter keeps the caller's
                        // value, which is null from AnalysisCommadLine.
                        Log4cplus.INFO_LogMessage(String.Format("Info: No  Report progress url value"));
                    }
                }
            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                l_bReturnValue = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bReturnValue;
        }// End ParseCommandLineArgs 
        /// <summary>
        /// Runs the quiet uninstall in two steps on one wrapper instance: Init stores the
        /// parameters, then InvokeUnInstallAgentQuietMode does the work. The method returns true
        /// only when both steps return true.
        /// </summary>
        private static bool UnInstallAgentQuietMode(string a_szUnInstallType, string a_szAgentInstallationPath, Int32 a_iParentProcessId, string a_szReportProgressParametersFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bReturnValue = true;
            UnInstallAgentQuietModeWrapper l_objUnInstallAgentQuietModeWrapper = null;

            try
            {
                l_objUnInstallAgentQuietModeWrapper = new UnInstallAgentQuietModeWrapper();
                Log4cplus.INFO_LogMessage(String.Format("Info: The uninstall agent process init the quiet uninstall engine"));
                l_bReturnValue = l_objUnInstallAgentQuietModeWrapper.Init(a_szUnInstallType, a_szAgentInstallationPath, a_iParentProcessId, a_szReportProgressParametersFilePath);
                if (!l_bReturnValue)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to init uninstall agent quiet mode wrapper"));
                    l_bReturnValue = false;
                }
                else
                {
                    Log4cplus.INFO_LogMessage(String.Format("Info: The uninstall agent process start  the quiet uninstall process"));
                    // Runs only after a successful Init, since the invoke step depends on the
                    // parameters Init received.
                    l_bReturnValue = l_objUnInstallAgentQuietModeWrapper.InvokeUnInstallAgentQuietMode();
                    if (!l_bReturnValue)
                    {
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to invoke uninstall agent quiet mode"));
                        l_bReturnValue = false;
                    }
                    else
                    {
                        Log4cplus.INFO_LogMessage(String.Format("Info: The uninstall agent process finish the quiet uninstall process"));
                    }
                }
            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                l_bReturnValue = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bReturnValue;
        } // End UnInstallAgentQuietMode
        /// <summary>
        /// Runs the GUI uninstall through a modal dialog, which is initialised with the parsed
        /// values before it is shown.
        /// </summary>
        private static bool UnInstallAgentUserInterfaceMode(string a_szUnInstallType, string a_szAgentInstallationPath, Int32 a_iParentProcessId)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool l_bReturnValue = true;
            AgentUnInstallDlg l_objAgentUnInstallDlg = null;
            try
            {
                l_objAgentUnInstallDlg = new AgentUnInstallDlg();
                Log4cplus.INFO_LogMessage(String.Format("Info: The uninstall agent process init the GUI uninstall engine"));
                // If Init fails, the dialog is never shown and the method returns false.
                l_bReturnValue = l_objAgentUnInstallDlg.Init(a_szUnInstallType, a_szAgentInstallationPath, a_iParentProcessId);
                if (!l_bReturnValue)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to init uninstall engine"));
                    l_bReturnValue = false;
                }
                else
                {
                    Log4cplus.INFO_LogMessage(String.Format("Info: The uninstall agent process start  the GUI uninstall process"));
                    // ShowDialog blocks until the user closes the dialog. Its DialogResult is not
                    // checked, so success here means Init succeeded and no exception was thrown.
                    l_objAgentUnInstallDlg.ShowDialog();
                    // Disposes the dialog once it has closed, because forms shown with ShowDialog
                    // are not disposed automatically when they close.
                    l_objAgentUnInstallDlg.Dispose();
                    Log4cplus.INFO_LogMessage(String.Format("Info: The uninstall agent process finish the GUI uninstall process"));
                }
            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), e.Message));
                l_bReturnValue = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");
            return l_bReturnValue;
        } // End UnInstallAgentUserInterfaceMode 
    }// End Class
} // End Namespace
