/*
 * Runs a quiet-mode agent uninstall through an UninstallAgentEngine and can send the outcome to a
 * server. Init must run first. It creates the engine, then reads, deletes and deserializes an XML
 * parameters file into ReportProgressParameters for later reporting. If that file cannot be read,
 * the failure is only logged and the parameters stay null. InvokeUnInstallAgentQuietMode then asks
 * the engine to uninstall with the stored type. When the engine succeeds but leaves a message in
 * the shared error string, that message is passed to ReportStatusToServer.
 */
using System;
using System.IO;
using System.Xml;
using FenbeRex.SAInfrastructure;
using FenbeRex.SAInfrastructure.UnmanagedInterface;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace UnInstallAgentUtilities
{
    class UnInstallAgentQuietModeWrapper
    {

        #region MemberVariables

        /// <summary>
        /// Created in Init; calling InvokeUnInstallAgentQuietMode before Init dereferences null,
        /// and that exception is caught there and turned into false.
        /// </summary>
        protected UninstallAgentEngine m_pUninstallAgentEngine;
        /// <summary>
        /// Passed by ref to both engine calls, so it holds whatever text the last engine call left;
        /// ErrorMessage exposes the same field.
        /// </summary>
        protected string m_szErrorMessage;
        protected string m_szUnInstallType;
        /// <summary>
        /// Stays null when the parameters file could not be read or parsed, and is handed to the
        /// SNMP helper unchanged.
        /// </summary>
        protected ReportProgressParameters m_pReportProgressParameters;

        #endregion

        #region PublicMembers
        /// <summary>
        /// Returns false only when the engine fails to initialise or an exception is thrown; a
        /// missing or malformed parameters file still gives true.
        /// </summary>
        public bool Init(string a_szUnInstallType, string a_szAgentInstallationPath, Int32 a_iParentProcessId, string a_szReportProgressParametersFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool bRetVal = true;
            try
            {

                Log4cplus.INFO_LogMessage(string.Format("Info: Init uninstall agent in quiet mode\r\nUnInstall type {0}\r\nAgent installation path {1}\r\nParent process id {2}",
                    a_szUnInstallType, a_szAgentInstallationPath, a_iParentProcessId));
                m_szUnInstallType = a_szUnInstallType;
                m_pUninstallAgentEngine = new UninstallAgentEngine();
                // The engine may write a description of its failure into m_szErrorMessage through
                // the ref argument.
                bRetVal = m_pUninstallAgentEngine.Init(a_szAgentInstallationPath, a_iParentProcessId, ref m_szErrorMessage);
                if (!bRetVal)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to init uninstall engine"));
                    bRetVal = false;
                }
                else
                {
                    bRetVal = ReadReportProgressParametersFile(a_szReportProgressParametersFilePath);
                    if (!bRetVal)
                    {
                        Log4cplus.WARN_LogMessage(string.Format("Warning: Failed to read report progress parameters file {0}", a_szReportProgressParametersFilePath));
                        // Reporting is optional, so the parameters are cleared and Init keeps its
                        // success result.
                        m_pReportProgressParameters = null;
                        bRetVal = true;
                    }
                    else
                    {
                        // Reaching this branch means deserialization returned without throwing and
                        // assigned the parameters.
                        Log4cplus.INFO_LogMessage(string.Format("Info: Read the  FenbeRex Server snmperrorlog  servlet url {0}", m_pReportProgressParameters.ReportURL));
                    }
                }

            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}",
                    Marshal.GetLastWin32Error(), e.Message));
                bRetVal = false;
            }
            Log4cplus.DEBUG_LogMessage("Leave");
            return bRetVal;
        }

        /// <summary>
        /// Returns false when reading or deserializing throws, and leaves
        /// m_pReportProgressParameters as it was in that case; a failed delete alone does not
        /// change the result.
        /// </summary>
        protected bool ReadReportProgressParametersFile(string a_szReportProgressParametersFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool bRetVal = true;
            XmlReader pXmlReader = null;
            StringReader pX = null;
            XmlReaderSettings settings = null;
            string szFileContent = null;
            try
            {
                // The whole file is read into memory first, so it can be deleted before parsing; a
                // file that fails to parse is therefore still deleted.
                szFileContent = File.ReadAllText(a_szReportProgressParametersFilePath);
                try
                {
                    File.Delete(a_szReportProgressParametersFilePath);
                }
                catch (Exception e)
                {
                    Log4cplus.WARN_LogMessage(string.Format("Warning: Exception Failed to delete temp file {0}, System  Description: {1}", a_szReportProgressParametersFilePath, e.Message));
                    bRetVal = true;
                }

                // Comments and insignificant whitespace are skipped by the reader before they
                // reach the serializer.
                settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                settings.IgnoreWhitespace = true;
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ReportProgressParameters));
                // Both readers are disposed when their using blocks end, even if Deserialize
                // throws.
                using (pX = new StringReader(szFileContent))
                {
                    using (pXmlReader = XmlReader.Create(pX, settings))
                    {
                        m_pReportProgressParameters = (ReportProgressParameters)xmlSerializer.Deserialize(pXmlReader);
                    }
                }

            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error: Exception Occurred, Error Code {0}, System Description {1})",
                    Marshal.GetLastWin32Error(), e.Message));

                bRetVal = false;
            }
            Log4cplus.DEBUG_LogMessage("Leave");
            return bRetVal;
        }



        public bool InvokeUnInstallAgentQuietMode()
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool bRetVal = true;
            try
            {
                Log4cplus.INFO_LogMessage(string.Format("Info: Start to uninstall feature device pack with the paramter {0}", m_szUnInstallType));
                // Success and a non-empty message can occur together; that pair is the case sent
                // to the server below.
                bRetVal = m_pUninstallAgentEngine.UninstallFeatureDevicePack(m_szUnInstallType, ref m_szErrorMessage);
                if (!bRetVal)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to uninstall feature device pack"));
                    // No report is sent on this path, only on the success-with-message branch.
                    bRetVal = false;
                }
                else if (!string.IsNullOrEmpty(m_szErrorMessage))//no error was occurred but the reboot is need
                {
                    // Send the progress to the FenbeRex server
                    ReportStatusToServer(m_szErrorMessage);
                    Log4cplus.ERROR_LogMessage(string.Format("Error: Failed to uninstall feature device pack, Error description {0}", m_szErrorMessage));
                }
            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error: Exception occurred ,System Error {0}, System Description {1}",
                    Marshal.GetLastWin32Error(), e.Message));
                bRetVal = false;
            }
            Log4cplus.DEBUG_LogMessage("Leave");
            return bRetVal;
        }


        /// <summary>
        /// A helper failure is logged and downgraded to true, so only an exception makes this
        /// return false; the caller ignores the result either way.
        /// </summary>
        protected bool ReportStatusToServer(string a_szNewStatus)
        {
            Log4cplus.DEBUG_LogMessage("Enter");
            bool bRetVal = true;
            try
            {
                SendSnmpErrorLogHelper pSendSnmpErrorLogHelper = new SendSnmpErrorLogHelper();
                // m_pReportProgressParameters may be null here when Init could not read the
                // parameters file.
                bRetVal = pSendSnmpErrorLogHelper.SendLogToServerSnmpServlet(a_szNewStatus, m_pReportProgressParameters);
                if (!bRetVal)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Warning: Failed to send log to server snmp servlet"));
                    bRetVal = true;
                }

            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Exception occurred ,System Error {0}, System Description {1}",
                    Marshal.GetLastWin32Error(), e.Message));
                bRetVal = false;
            }
            Log4cplus.DEBUG_LogMessage("Leave");
            return bRetVal;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Lets the caller read the engine's last message after Init or
        /// InvokeUnInstallAgentQuietMode; a value set here is passed by ref into the next engine
        /// call.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return m_szErrorMessage;
            }
            set
            {
                m_szErrorMessage = value;
            }
        }
        #endregion
    }
}
