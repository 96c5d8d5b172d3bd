// Stand-in for the agent-side types of the maker's SAInfrastructure.dll (not to be had).
// Registry keys live under HKLM as on Windows (Mono emulates HKLM in files): Add/Remove
// Programs records under SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<key>; which
// feature packs are on is kept in the agent config, handler FeatureDevicePackHandler.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using FenbeRex.SAInfrastructure.AgentConfiguration;

namespace FenbeRex.SAAgentCommon
{
    using FenbeRex.SAInfrastructure.Error;

    /// <summary>Names of the agent's processes, killed by name at removal.</summary>
    public enum eAgentSubProcesses
    {
        FenbeRexAgent,
        FenbeRexRCC
    }

    public enum AgentTypesSelectFeatureOperation
    {
        CLASSIC_AGENT_MODE,
        PATCH_PROXY_AGENT_MODE
    }

    public class AgentTypes
    {
        public AgentTypesSelectFeatureOperation SelectFeatureOperation;
    }

    /// <summary>Serialized into PackManagerUpdater for a running agent to pick up.</summary>
    public class AgentUpdateParameters
    {
        public AgentTypes[] RequiredAgentOperation;
        public int Uninstall;
    }

    public class DeleteRegistryUtilities
    {
        internal const string UNINSTALL_REGISTRY_PATH = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        /// <summary>Deletes a key under HKLM, with its subkeys when asked; an absent key counts as deleted.</summary>
        public bool DeleteRegKey(string a_szKeyPath, bool a_bDeleteSubKeyTree)
        {
            try
            {
                if (a_bDeleteSubKeyTree)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(a_szKeyPath, false);
                }
                else
                {
                    Registry.LocalMachine.DeleteSubKey(a_szKeyPath, false);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class FeatureDevicePackManagerEngine
    {
        public enum RequiredAgentActionAfterFeatureChange
        {
            NONE = 0,
            CONFIGURATION_CHANGED
        }

        private const string FEATURE_DEVICE_PACK_HANDLER = "FeatureDevicePackHandler";
        private const string CLASSIC_MODE_RECORD = "FenbeRexAgent";
        private const string PROXY_PATCH_MANAGEMENT_RECORD = "FenbeRexProxyPatchManagementAgent";

        private AgentConfig m_pAgentConfig;
        private string m_szAgentInstallPath;
        private AgentUpdateParameters m_pAgentUpdateParameters;

        /// <summary>A null config is a disabled agent: no pack is on.</summary>
        public Error Init(AgentConfig a_pAgentConfig, string a_szAgentInstallPath)
        {
            m_pAgentConfig = a_pAgentConfig;
            m_szAgentInstallPath = a_szAgentInstallPath;
            return new Error();
        }

        /// <summary>
        /// Takes the packs being uninstalled away from those on in the config: none left gives
        /// NONE, else CONFIGURATION_CHANGED.
        /// </summary>
        public bool BuildDeviceStatus(AgentUpdateParameters a_pAgentUpdateParameters, ref RequiredAgentActionAfterFeatureChange a_eAction)
        {
            m_pAgentUpdateParameters = a_pAgentUpdateParameters;
            bool l_bPackLeft = Enum.GetValues(typeof(AgentTypesSelectFeatureOperation)).Cast<AgentTypesSelectFeatureOperation>()
                .Where(IsPackOn)
                .Any(f => !a_pAgentUpdateParameters.RequiredAgentOperation.Any(o => o.SelectFeatureOperation == f));
            a_eAction = l_bPackLeft ? RequiredAgentActionAfterFeatureChange.CONFIGURATION_CHANGED : RequiredAgentActionAfterFeatureChange.NONE;
            return true;
        }

        /// <summary>
        /// Records the packs being uninstalled as off in the config file, by default the one in
        /// the agent's Configuration folder.
        /// </summary>
        public bool ApplyDeviceInConfig(RequiredAgentActionAfterFeatureChange a_eAction, string a_szConfigFilePath)
        {
            string l_szConfigFilePath = a_szConfigFilePath ?? Path.Combine(m_szAgentInstallPath, "Configuration", "AgentConfigurationFile.xml");
            foreach (AgentTypes l_pOperation in m_pAgentUpdateParameters.RequiredAgentOperation)
            {
                if (!ConfigurationHelper.SetPropertiesValues(m_pAgentConfig, l_szConfigFilePath, FEATURE_DEVICE_PACK_HANDLER, l_pOperation.SelectFeatureOperation.ToString(), "false").Success)
                {
                    return false;
                }
            }
            return true;
        }

        public bool RemoveAgentClassicModeRecord()
        {
            return new DeleteRegistryUtilities().DeleteRegKey(DeleteRegistryUtilities.UNINSTALL_REGISTRY_PATH + CLASSIC_MODE_RECORD, true);
        }

        public bool RemoveAgentProxyPatchManagementRecord()
        {
            return new DeleteRegistryUtilities().DeleteRegKey(DeleteRegistryUtilities.UNINSTALL_REGISTRY_PATH + PROXY_PATCH_MANAGEMENT_RECORD, true);
        }

        private bool IsPackOn(AgentTypesSelectFeatureOperation a_eFeature)
        {
            string l_szValue = null;
            return ConfigurationHelper.GetPropertiesValue(m_pAgentConfig, FEATURE_DEVICE_PACK_HANDLER, a_eFeature.ToString(), ref l_szValue).Success
                && string.Equals(l_szValue, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Stands in for Windows Installer: a product is its Add/Remove Programs key, named by its
    /// product code, with the InstallLocation folder.
    /// </summary>
    public class PatchManagementInterface : IDisposable
    {
        /// <summary>Deletes the product's folder and key; fails for a product that is not there.</summary>
        public Error UnInstallPatchManagement(string a_szProductGuid)
        {
            Error l_pError = new Error();
            string l_szKeyPath = DeleteRegistryUtilities.UNINSTALL_REGISTRY_PATH + a_szProductGuid;
            try
            {
                string l_szInstallLocation;
                using (RegistryKey l_pKey = Registry.LocalMachine.OpenSubKey(l_szKeyPath))
                {
                    if (l_pKey == null)
                    {
                        l_pError.SetError(1605, string.Format("The product {0} is not installed", a_szProductGuid));
                        return l_pError;
                    }
                    l_szInstallLocation = (string)l_pKey.GetValue("InstallLocation");
                }
                if (!string.IsNullOrEmpty(l_szInstallLocation) && Directory.Exists(l_szInstallLocation))
                {
                    Directory.Delete(l_szInstallLocation, true);
                }
                Registry.LocalMachine.DeleteSubKeyTree(l_szKeyPath);
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
            }
            return l_pError;
        }

        public void Dispose()
        {
        }
    }
}
