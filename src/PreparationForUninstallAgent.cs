/*
 * Moves the uninstall out of the agent's own folder. It copies this executable, its config, a
 * fixed set of libraries and the agent configuration XML into a folder under the roaming
 * Application Data directory. It then starts that copy with the uninstall arguments and registers
 * the copied files for deletion at the next reboot. PrepareUninstallAgentEnvironment runs the
 * steps in order, handing the agent folder, temp folder, process id and file list from one helper
 * to the next through ref outputs, and it stops at the first helper that returns false. Each
 * bool-returning helper catches its own exceptions, logs them and returns false instead of
 * throwing. The static updateConfigFile stands apart from that chain and toggles a startup handler
 * value in a configuration file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenbeRex.SAInfrastructure.AgentConfiguration;
using FenbeRex.SAInfrastructure.Error;
using FenbeRex.SAInfrastructure.UnmanagedInterface;

namespace UnInstallAgentUtilities
{
    /// <summary>
    /// Holds no fields, so each call to PrepareUninstallAgentEnvironment works only with its own
    /// locals and one instance can be reused.
    /// </summary>
    class PreparationForUninstallAgent
    {
        /// <summary>
        /// Returns true only when every step succeeded, up to and including registering all copied
        /// files for reboot deletion. a_szReportProgressParametersFilePath may be null or empty,
        /// and then the child command line carries four arguments instead of five.
        /// </summary>
        public bool PrepareUninstallAgentEnvironment(String a_szUnInstallType, string a_szInstallationMode, 
            string a_szReportProgressParametersFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            //2:> define variables
            bool l_bResult = true;
            // These locals are filled by the helpers through ref parameters and passed on to the
            // later steps.
            ProcessStartInfo l_oProcessStartInfo = null;
            String l_szLocalAgentPath = null;
            String l_szTempEnvironmentPath = null;
            int l_iCurrentProcessId = 0;
            List<String> l_pFilesToCopyList = null;

            // Each step below is guarded by l_bResult, so the first failure skips all later steps.
            // Nothing copied before that point is removed again.
            try
            {
                //3:> check that the current path is local agent directory
                l_bResult = GetCurretAgentPath(ref l_szLocalAgentPath);
                if (!l_bResult)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to get agent current path"));
                    l_bResult = false;
                }
           
                //4:> calc temp environment path
                if (l_bResult)
                {
                    // The temp folder is named after the last segment of the agent folder. An
                    // agent in ...\Agent is staged in <ApplicationData>\Agent.
                    l_bResult = GetTempEnvironmentPath(l_szLocalAgentPath, ref l_szTempEnvironmentPath);
                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to temp environment path"));
                        l_bResult = false;
                    }
                }

                //4:> Get current process id
                if (l_bResult)
                {
                    l_bResult = GetCurrentProcessID(ref l_iCurrentProcessId);
                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to get current process id"));
                        l_bResult = false;
                    }
                }

                //5:> Build list of files to copy
                if (l_bResult)
                {
                    // Index 0 of this list is this executable's file name, and step 7 relies on
                    // that order to choose the program it launches.
                    l_bResult = BuildCopyFilesList(ref l_pFilesToCopyList);
                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to build copy files list"));
                        l_bResult = false;
                    }
                }


                //6:> Move files into new environment path
                if (l_bResult)
                {
                    // After this copy, the launched program runs from the temp folder rather than
                    // from the agent folder that is being uninstalled.
                    l_bResult = CopyFilesIntoNewEnvironmentPath(l_szLocalAgentPath, l_szTempEnvironmentPath, l_pFilesToCopyList);
                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to copy files into new environment path"));
                        l_bResult = false;
                    }
                }
                
                //7:> Build UnInstall Command Line
                if (l_bResult)
                {
                    // l_pFilesToCopyList[0] is the running executable's own file name. The child
                    // is therefore a copy of this program, started from the temp folder, and it
                    // receives this process's id and the original agent path as arguments.
                    l_bResult = BuildUnInstallCommandLine(a_szUnInstallType, a_szInstallationMode, 
                        l_pFilesToCopyList[0] ,
                        l_szLocalAgentPath, l_szTempEnvironmentPath, l_iCurrentProcessId,
                        ref l_oProcessStartInfo, a_szReportProgressParametersFilePath);

                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to Build UnInstall Command Line"));
                        l_bResult = false;
                    }
                }


                //8:> Create UnInstall Process
                if (l_bResult)
                {
                    // Returns true only if the child is still running half a second after it was
                    // started.
                    l_bResult = CreateUnInstallProcess(l_oProcessStartInfo);
                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to create uninstall process"));
                        l_bResult = false;
                    }
                }


                //9:> Mark files to be deleted on next reboot
                if (l_bResult)
                {
                    // Marking happens after the launch because MOVEFILE_DELAY_UNTIL_REBOOT only
                    // registers the deletion, so the running child can keep using the copied files
                    // until the next restart. The copied Configuration\AgentConfigurationFile.xml
                    // is not in the list and is not marked.
                    l_bResult = MarkFileForDeletion(l_pFilesToCopyList, l_szTempEnvironmentPath);
                    if (!l_bResult)
                    {
                        Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to create uninstall process"));
                        l_bResult = false;
                    }
                }
            }
            catch(Exception oException)
            {
                // Catches anything thrown outside the helpers' own handlers and turns it into a
                // false result.
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// Return current agent installation path
        /// </summary>
        /// <param name="a_szCurrrntPath"></param>
        /// <returns></returns>
        public bool GetCurretAgentPath( ref String a_szCurrrntPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;

            try
            {
                // The agent path comes from where the executing assembly is located, not from the
                // working directory. GetDirectoryName then strips the file name, leaving the
                // folder that holds this executable.
                a_szCurrrntPath = Assembly.GetExecutingAssembly().Location;
                a_szCurrrntPath = Path.GetDirectoryName(a_szCurrrntPath);
            }
            catch(Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// Return temp environment path
        /// </summary>
        /// <param name="a_szCurrrntPath"></param>
        /// <param name="a_szTempEnvironmentPath"></param>
        /// <returns></returns>
        protected bool GetTempEnvironmentPath( String a_szCurrrntPath, ref String a_szTempEnvironmentPath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;

            // Path.GetFileName on a folder path returns its last segment, and that segment is
            // appended to the current user's roaming ApplicationData folder. The folder is not
            // created here; CopyFilesIntoNewEnvironmentPath creates it.
            try
            {
                //1:> Get Local path to Application Data Directory
                a_szTempEnvironmentPath =   System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                                    Path.GetFileName(a_szCurrrntPath));
                
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// This function gets current agent process Id
        /// </summary>
        /// <param name="a_iCurrentProcessID"></param>
        /// <returns></returns>
        protected Boolean GetCurrentProcessID(ref int a_iCurrentProcessID)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;
            Process l_pCurrentProcess = null;

            try
            {
                //1:> Calculate
                l_pCurrentProcess = Process.GetCurrentProcess();
                // This process's id is later passed to the child as its fourth command-line
                // argument.
                a_iCurrentProcessID = l_pCurrentProcess.Id;
            }
            catch(Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// Get list of files to clean list
        /// </summary>
        /// <param name="a_pFilesToCopyList"></param>
        /// <returns></returns>
        protected bool BuildCopyFilesList(ref List<String> a_pFilesToCopyList)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;

            try
            {
                //1:> Allocate list
                a_pFilesToCopyList = new List<string>();

                String l_szFileName;
                //2:> Get Local MonitorApplication name
                l_szFileName = Path.GetFileName( Assembly.GetExecutingAssembly().Location );
                // This entry must stay first, because the caller launches whatever name sits at
                // index 0.
                a_pFilesToCopyList.Add(l_szFileName);

                //3:> Get Local MonitorApplication.config name
                l_szFileName = string.Format("{0}.config", l_szFileName);
                // For an executable named X.exe this adds X.exe.config, the application
                // configuration file that sits beside it.
                a_pFilesToCopyList.Add(l_szFileName);

                //4:> Get Local SAInfrastructure.dll
                l_szFileName = "SAInfrastructure.dll";
                // The remaining names are fixed, so all seven entries must exist in the agent
                // folder; otherwise the copy step fails on the first one that is missing.
                a_pFilesToCopyList.Add(l_szFileName);

                //4:> Get Local SALog4cplus.dll
                l_szFileName = "SALog4cplus.dll";
                a_pFilesToCopyList.Add(l_szFileName);

                //5:> Get log4plus utility path
                l_szFileName = "log4cplus.properties";
                a_pFilesToCopyList.Add(l_szFileName);

                //6:> get Newtonsoft.Json.dll
                l_szFileName = "Newtonsoft.Json.dll";
                a_pFilesToCopyList.Add(l_szFileName);

                //7:> get SAEmbeddedServicesInstallationUtility.dll
                l_szFileName = "SAEmbeddedServicesInstallationUtility.dll";
                a_pFilesToCopyList.Add(l_szFileName);
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// This function copies files into new environment path
        /// </summary>
        /// <param name="a_szCurrrntPath"></param>
        /// <param name="a_szTempEnvironmentPath"></param>
        /// <param name="a_pFilesToCopyList"></param>
        /// <returns></returns>
        protected bool CopyFilesIntoNewEnvironmentPath(String a_szCurrrntPath, String a_szTempEnvironmentPath, List<String> a_pFilesToCopyList)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;
            String l_szSourceFile = null;
            String l_szTargetFile = null;

            try
            {
                //1:> Make sure the temp environment path is exist
                l_bResult = Directory.Exists(a_szTempEnvironmentPath);
                // A folder that does not exist yet is not an error. It is created and l_bResult is
                // reset to true, so only the copies below decide the result.
                if (!l_bResult)
                {//it's not exist , then create it 
                    Directory.CreateDirectory(a_szTempEnvironmentPath);
                    l_bResult = true;
                }
                // Each File.Copy overwrites an existing target, so files left by an earlier run
                // are replaced. A missing source throws, skips the rest of the loop and makes the
                // method return false.
                Log4cplus.ERROR_LogMessage(string.Format("CopyFilesIntoNewEnvironmentPath: foreach"));
                //2:> Iterate over list , and move all files into new directory structure
                foreach (String l_szFile in a_pFilesToCopyList)
                {
                    //3:> Get source file path
                    l_szSourceFile = Path.Combine(a_szCurrrntPath, l_szFile);

                    //4:> Get target file path
                    l_szTargetFile = Path.Combine(a_szTempEnvironmentPath, l_szFile);

                    //5:> Copy file
                    File.Copy(l_szSourceFile, l_szTargetFile, true);
                }

                Log4cplus.ERROR_LogMessage(string.Format("CopyFilesIntoNewEnvironmentPath: the current path {0}, the temp path {1}", a_szCurrrntPath, a_szTempEnvironmentPath));
                // CopyConfigFile has no handler of its own, so a missing
                // Configuration\AgentConfigurationFile.xml in the agent folder also ends here as a
                // false result.
                CopyConfigFile(a_szCurrrntPath, a_szTempEnvironmentPath);


                //8:> Wait For system to free IO resources
                Log4cplus.INFO_LogMessage(String.Format("Info: Wait For system free IO resources after the copy of the files"));
                // The half-second pause runs only after every copy succeeded, just before the
                // caller builds the command line and launches the copied executable.
                Thread.Sleep(500);
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// Copies Configuration\AgentConfigurationFile.xml from the agent folder to the same
        /// relative place under the temp folder. The Configuration subfolder is created first
        /// because File.Copy does not create directories, and any I/O failure propagates to the
        /// caller.
        /// </summary>
        private void CopyConfigFile(string a_szCurrrntPath, String a_szTempEnvironmentPath)
        {
            Log4cplus.INFO_LogMessage(String.Format("Start to copy agent config file from {0} to {1}", 
                                                   a_szCurrrntPath, a_szTempEnvironmentPath));
            String l_szTempConfigPath = string.Empty;
            String l_szConfigPath = string.Empty;

            l_szTempConfigPath = System.IO.Path.Combine(a_szTempEnvironmentPath, @"Configuration\AgentConfigurationFile.xml");
            if(!Directory.Exists(System.IO.Path.GetDirectoryName(l_szTempConfigPath)))
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(l_szTempConfigPath));
            }
            Log4cplus.INFO_LogMessage(String.Format("The Target Directory: {0}", 
                                                    System.IO.Path.GetDirectoryName(l_szTempConfigPath)));
            /// since the agent may be already has been updated before the uninstall so copy the updated the agent config 
            /// file into the agent temp file
            l_szConfigPath = System.IO.Path.Combine(a_szCurrrntPath, @"Configuration\AgentConfigurationFile.xml");

            Log4cplus.INFO_LogMessage(String.Format("Start to copy agent config file from {0} to {1}",
                                                   l_szConfigPath, l_szTempConfigPath));
            // The overwrite flag is true, so a file left by an earlier staging is replaced instead
            // of raising an IOException.
            File.Copy(l_szConfigPath, l_szTempConfigPath, true);
        }

        /// <summary>
        /// Update configuration xml file, sets the handler properity to UninstallAgentFromMsi
        /// </summary>
        /// <param name="l_TempConfigPath"></param>
        /// <param name="l_IsUninstallFromMsi"></param>
        /// <returns>the error status of the update</returns>
        public static Error updateConfigFile(String l_TempConfigPath, ref String l_IsUninstallFromMsi)
        {
            // Toggles AgentStartupHandler/AgentStartupProperty in the file at l_TempConfigPath. If
            // the value already reads UninstallAgentFromMsi, it is rewritten to
            // UninstalledAgentFromMsi and l_IsUninstallFromMsi keeps the value the caller passed
            // in. Any other value is replaced by UninstallAgentFromMsi and l_IsUninstallFromMsi is
            // set to that string. Each later Error replaces l_pError, so the result is the Error
            // of the step that stopped the method or of the final write.
            Error l_pError = new Error();
            AgentConfig l_pAgentConfig = null;
            String l_pSetValue = string.Empty;

            // A missing file returns early with the error text set, before anything is loaded, and
            // the ref argument is left untouched.
            if (!File.Exists(l_TempConfigPath))
            {
                l_pError.SetError(0, String.Format("Error: The {0} not exists", l_TempConfigPath));
                Log4cplus.ERROR_LogMessage(l_pError.BuildErrorReport());

                return l_pError;
            }
            l_pAgentConfig = new AgentConfig();
            // LoadConf replaces l_pError, so from here on its Success reflects the most recent
            // configuration call.
            l_pError = l_pAgentConfig.LoadConf(l_TempConfigPath);
            if (!l_pError.Success)
            {
                Log4cplus.ERROR_LogMessage("Error: Failed to load config file");
                return l_pError;
            }
            l_pError = ConfigurationHelper.GetPropertiesValue(l_pAgentConfig, "AgentStartupHandler", "AgentStartupProperty", ref l_pSetValue);
            if (!l_pError.Success)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to get properties value {0} form the handler {1} to {2}", "AgentStartupHandler", "MsiUninstallGUID", "UninstallAgentFromMsi"));
                return l_pError;
            }
            // String.Equals is ordinal and case-sensitive, so a value that differs only in letter
            // case takes the else branch.
            if (l_pSetValue.Equals("UninstallAgentFromMsi"))
            {
                l_pError.SetError(0, String.Format("The properties value is already set to {0}", "UninstallAgentFromMsi"));
                Log4cplus.Persistent_LogMessage(l_pError.BuildErrorReport());
                // The value written here, UninstalledAgentFromMsi, differs from the one just
                // matched, so repeated calls on the same file alternate between the two values.
                // This call's result also replaces the SetError message set just above.
                l_pError = ConfigurationHelper.SetPropertiesValues(l_pAgentConfig, l_TempConfigPath, "AgentStartupHandler", "AgentStartupProperty", "UninstalledAgentFromMsi");
            }
            else
            {
                Log4cplus.ERROR_LogMessage(string.Format("updateConfigFile: path of config file {0}", Path.GetDirectoryName(l_TempConfigPath)));
                l_pError = ConfigurationHelper.SetPropertiesValues(l_pAgentConfig, l_TempConfigPath, "AgentStartupHandler", "AgentStartupProperty", "UninstallAgentFromMsi");
                // l_IsUninstallFromMsi is assigned only in this branch.
                l_IsUninstallFromMsi = "UninstallAgentFromMsi";
            }
            // On either path, the Error returned by SetPropertiesValues is what the caller
            // receives.
            if (!l_pError.Success)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Failed to set properties value {0} form the handler {1} to {2}", "AgentStartupHandler", "MsiUninstallGUID", "UninstallAgentFromMsi"));
                return l_pError;
            }
            return l_pError;
        }

        /// <summary>
        /// This function build UnInstall Command Line
        /// </summary>
        /// <param name="a_szUnInstallType"></param>
        /// <param name="a_szLocalAgentPath"></param>
        /// <param name="a_szTempEnvironmentPath"></param>
        /// <param name="a_iCurrentProcessId"></param>
        /// <param name="a_pProcessStartInfo"></param>
        /// <returns></returns>
        protected bool BuildUnInstallCommandLine(String a_szUnInstallType, String a_szInstallationMode, 
                                                 String a_szUninstallProcessName, 
                                                 String a_szLocalAgentPath, String a_szTempEnvironmentPath, int a_iCurrentProcessId,
                                                 ref ProcessStartInfo a_pProcessStartInfo, string a_szReportProgressParametersFilePath )
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;
            StringBuilder l_oCommandLine = null;

            // Every value is wrapped as a space, a quote, the value, a quote and a space, and the
            // doubled spaces between arguments are ignored by the usual Windows argument parsing.
            // For type A, mode B, path C:\Agent and id 1234 the result is  "A"  "B"  "C:\Agent"
            // "1234" .
            try
            {
                //1:> Allocate string
                l_oCommandLine = new StringBuilder();


                //2:> Build command line
                String l_szArgument;
                l_szArgument = string.Format(" \"{0}\" ", EscapeArgument(a_szUnInstallType));
                l_oCommandLine.Append(l_szArgument);

                l_szArgument = string.Format(" \"{0}\" ", EscapeArgument(a_szInstallationMode));
                l_oCommandLine.Append(l_szArgument);

                l_szArgument = string.Format(" \"{0}\" ", EscapeArgument(a_szLocalAgentPath));
                l_oCommandLine.Append(l_szArgument);

                // The process id is an int, so it needs no escaping.
                l_szArgument = string.Format(" \"{0}\" ", a_iCurrentProcessId);
                l_oCommandLine.Append(l_szArgument);

                // The fifth argument is optional; with a null or empty path the child receives
                // only four arguments.
                if (!String.IsNullOrEmpty(a_szReportProgressParametersFilePath))
                {
                    l_szArgument = string.Format(" \"{0}\" ", EscapeArgument(a_szReportProgressParametersFilePath));
                    l_oCommandLine.Append(l_szArgument);
                }


                //3:> Build process info
                String l_szCommand = Path.Combine(a_szTempEnvironmentPath, a_szUninstallProcessName);
                // The program started is the copy inside the temp folder, not the original in the
                // agent folder.
                a_pProcessStartInfo = new ProcessStartInfo(l_szCommand);
                a_pProcessStartInfo.Arguments = l_oCommandLine.ToString();
                a_pProcessStartInfo.CreateNoWindow = true;
                a_pProcessStartInfo.LoadUserProfile = false;
                a_pProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // With UseShellExecute true the program is started through the shell, and the
                // Hidden WindowStyle is passed on as the requested show state.
                a_pProcessStartInfo.UseShellExecute = true;
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));
                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// Escapes quotes and backslashes so the value stays one quoted command line argument
        /// </summary>
        /// <param name="a_szArgument"></param>
        /// <returns></returns>
        private static String EscapeArgument(String a_szArgument)
        {
            // Null or empty is returned unchanged, and the caller's format then produces an empty
            // quoted argument "".
            if (String.IsNullOrEmpty(a_szArgument))
            {
                return a_szArgument;
            }

            StringBuilder l_oEscaped = new StringBuilder();
            // Counts a run of backslashes that has not been written yet, since how many to emit
            // depends on the character that follows the run.
            int l_iBackslashes = 0;

            foreach (char l_cChar in a_szArgument)
            {
                if (l_cChar == '\\')
                {
                    l_iBackslashes++;
                    continue;
                }

                if (l_cChar == '"')
                {
                    // A run before a quote is doubled, and one more backslash escapes the quote
                    // itself. In a\"b there is one backslash before the quote, so 1*2+1 = 3
                    // backslashes are written, giving a\\\"b.
                    l_oEscaped.Append('\\', l_iBackslashes * 2 + 1);
                }
                else
                {
                    // Backslashes that are not followed by a quote are literal to the parser and
                    // are written back unchanged, so C:\Agent stays as it is.
                    l_oEscaped.Append('\\', l_iBackslashes);
                }
                l_iBackslashes = 0;
                l_oEscaped.Append(l_cChar);
            }

            // A trailing run is doubled because the caller adds a closing quote right after it.
            // C:\dir\ becomes C:\dir\\, so the parser reads a single backslash and the quote still
            // ends the argument.
            l_oEscaped.Append('\\', l_iBackslashes * 2);

            return l_oEscaped.ToString();
        }

        /// <summary>
        /// This function creates uninstall process
        /// </summary>
        /// <param name="a_pProcessStartInfo"></param>
        /// <returns></returns>
        protected bool CreateUnInstallProcess(ProcessStartInfo a_pProcessStartInfo)
        {
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;
            Process l_pNewProcess = null;
            // l_iTry counts failed attempts and l_bTry records success; together they allow at
            // most four attempts.
            int l_iTry = 0;
            bool l_bTry = false;

            try
            {
                // Each attempt starts the process, waits 500 ms and then checks it. A continue
                // jumps to the while condition, so after the fourth failure l_iTry is 4 and the
                // loop ends with about two seconds spent.
                do
                {
                    try
                    {
                        //9:> Start Process
                        l_pNewProcess = Process.Start(a_pProcessStartInfo);
                    }
                    catch(Exception oException)
                    {
                        Log4cplus.ERROR_LogMessage(String.Format("Exception occurred in create process {0} ,System Error {1}, System Description {2}", 
                            a_pProcessStartInfo.FileName ,Marshal.GetLastWin32Error(), oException.Message));
                        // A start that throws is handled like a null result and counted as a
                        // failed attempt. With UseShellExecute, Process.Start can also return null
                        // when no new process is started.
                        l_pNewProcess = null;
                    }
                    //10:> Wait For system to free IO resources
                    Log4cplus.INFO_LogMessage(String.Format("Info: Wait For system free IO resources after the copy of the files"));
                    Thread.Sleep(500);

                    //11:> Check that the prcess is alive
                    if (null == l_pNewProcess)
                    {//new process is null , try again , free IO resources
                        l_bTry = false;
                        l_iTry++;
                        continue;
                    }

                    l_pNewProcess.Refresh();
                    // A child that exited within the half-second wait counts as failed and is
                    // started again; its exit code is logged first.
                    if(l_pNewProcess.HasExited)
                    {
                        Log4cplus.ERROR_LogMessage(String.Format("Error: The Process {0} has been exited, probably has been crashed, Exit code {1}" , 
                            a_pProcessStartInfo.FileName,l_pNewProcess.ExitCode));
                        l_bTry = false;
                        l_iTry++;
                        continue;
                    }
                    else
                    {//process created , no reason to try again
                        // Success only means the child was still running after the wait; what it
                        // does afterwards is not tracked here.
                        Log4cplus.INFO_LogMessage(String.Format("Info: The {0} process has been created successfully" , a_pProcessStartInfo.FileName));
                        l_bTry = true;
                        break;
                    }
                } while (l_iTry < 4 && !l_bTry);

                // l_bTry stays false only if all four attempts failed.
                if (!l_bTry)
                {//failed to create new process ...
                    l_bResult = false;
                }
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }

        /// <summary>
        /// This function messages MoveFileEx for deletion
        /// </summary>
        /// <param name="a_pFilesToCopyList"></param>
        /// <param name="a_szTempEnvironmentPath"></param>
        /// <returns></returns>
        protected bool MarkFileForDeletion(List<String> a_pFilesToCopyList, String a_szTempEnvironmentPath)
        {
            // Registers only the names in the list, joined to the temp folder. The Configuration
            // subfolder, its XML and the temp folder itself are not registered.
            Log4cplus.DEBUG_LogMessage("Enter");

            bool l_bResult = true;

            try
            {
                // MoveFileEx with a null target and MOVEFILE_DELAY_UNTIL_REBOOT deletes the file
                // at the next restart. Registering this needs administrator rights. A failure is
                // logged, the loop goes on with the next file, and false is returned.
                String l_szFile;

                //1:> Iterate over list
                foreach(String l_szName in a_pFilesToCopyList)
                {
                    //2:> Get file path
                    l_szFile = Path.Combine(a_szTempEnvironmentPath, l_szName);

                    //3:> Mark file for deletion on next reboot
                    if (!ExternCalls.MoveFileEx(l_szFile, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
                    {
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to mark file for deletion {0}", l_szFile));
                        l_bResult = false;
                    }
                }
            }
            catch (Exception oException)
            {
                // An exception ends the loop early, so any later files stay unmarked.
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}", Marshal.GetLastWin32Error(), oException.Message));

                l_bResult = false;
            }

            Log4cplus.DEBUG_LogMessage("Leave");

            return l_bResult;
        }
    }
}
