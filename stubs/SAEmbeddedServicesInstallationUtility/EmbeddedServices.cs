// Stand-in for the maker's SAEmbeddedServicesInstallationUtility.dll (not to be had). The
// embedded-service repository is HKLM\SOFTWARE\FenbeRex\EmbeddedServices\<name>, with the
// values InstallFolder and InstalledByFenbeRex (1 when the agent installed it).
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices
{
    using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines;

    public static class EmbeddedServicesFactory
    {
        internal const string EMBEDDED_SERVICES_REGISTRY_PATH = "SOFTWARE\\FenbeRex\\EmbeddedServices";

        /// <summary>The names of the embedded services in the repository.</summary>
        public static ArrayList GetEmbeddedServiceEnginesList()
        {
            using (RegistryKey l_pKey = Registry.LocalMachine.OpenSubKey(EMBEDDED_SERVICES_REGISTRY_PATH))
            {
                return new ArrayList(l_pKey == null ? new string[0] : l_pKey.GetSubKeyNames());
            }
        }

        public static IEmbeddedServicesEngine GenerateEmbeddedServiceEngine(string a_szEmbeddedServiceName)
        {
            return new EmbeddedServicesEngine();
        }
    }
}

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServiceEngines
{
    using FenbeRex.SAInfrastructure.Error;
    using FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO;

    public interface IEmbeddedServicesEngine
    {
        bool IsEmbeddedServiceInstalled(EmbeddedServiceData a_pData);
        bool IsEmbeddedServiceInstalledByFenbeRex(EmbeddedServiceData a_pData);
        Error UnInstallEmbeddedService(EmbeddedServiceData a_pData);
    }

    public class EmbeddedServicesEngine : IEmbeddedServicesEngine
    {
        public bool IsEmbeddedServiceInstalled(EmbeddedServiceData a_pData)
        {
            using (RegistryKey l_pKey = OpenServiceKey(a_pData))
            {
                return l_pKey != null;
            }
        }

        public bool IsEmbeddedServiceInstalledByFenbeRex(EmbeddedServiceData a_pData)
        {
            using (RegistryKey l_pKey = OpenServiceKey(a_pData))
            {
                return l_pKey != null && Convert.ToInt32(l_pKey.GetValue("InstalledByFenbeRex", 0)) == 1;
            }
        }

        /// <summary>Deletes the install folder, then the repository key.</summary>
        public Error UnInstallEmbeddedService(EmbeddedServiceData a_pData)
        {
            Error l_pError = new Error();
            try
            {
                string l_szInstallFolder;
                using (RegistryKey l_pKey = OpenServiceKey(a_pData))
                {
                    l_szInstallFolder = (string)l_pKey.GetValue("InstallFolder");
                }
                if (!string.IsNullOrEmpty(l_szInstallFolder) && Directory.Exists(l_szInstallFolder))
                {
                    Directory.Delete(l_szInstallFolder, true);
                }
                Registry.LocalMachine.DeleteSubKeyTree(EmbeddedServicesFactory.EMBEDDED_SERVICES_REGISTRY_PATH + "\\" + a_pData.Name);
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
            }
            return l_pError;
        }

        private static RegistryKey OpenServiceKey(EmbeddedServiceData a_pData)
        {
            return Registry.LocalMachine.OpenSubKey(EmbeddedServicesFactory.EMBEDDED_SERVICES_REGISTRY_PATH + "\\" + a_pData.Name);
        }
    }
}

namespace FenbeRex.SAEmbeddedServicesInstallationUtility.EmbeddedServices.EmbeddedServicesDTO
{
    public enum eEmbeddedServiceAction
    {
        EMBEDDED_SERVICE_INSTALL_ACTION
    }

    public enum EmbeddedServicesState
    {
        EMBEDDED_SERVICES_UNINSTALLED,
        EMBEDDED_SERVICES_FAILED
    }

    public class EmbeddedServiceData
    {
        public string Name;
        public eEmbeddedServiceAction Action;
    }

    /// <summary>Sent to the server as JSON.</summary>
    public class EmbeddedServicesResult
    {
        public string SenderID;
        public string Account;
        public string Name;
        public string EmbeddedServiceVersion;
        public string ExtData;
        public long ServerLogID;
        public EmbeddedServicesState State;
        public string ErrorDescription;
    }
}
