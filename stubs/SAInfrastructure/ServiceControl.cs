// Stand-in for the service control calls of the maker's SAInfrastructure.dll (not to be had):
// services are keys under HKLM\SYSTEM\CurrentControlSet\Services with their ImagePath, and
// processes are killed by name.
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace FenbeRex.SAAgentCommon.UnmanagedInterface
{
    using FenbeRex.SAInfrastructure.Error;

    public static class ExternalCallServiceControlInterface
    {
        public static Error GetServiceBinPath(string a_szServiceName, ref string a_szBinPath)
        {
            Error l_pError = new Error();
            using (RegistryKey l_pKey = Registry.LocalMachine.OpenSubKey(ServiceController.SERVICES_REGISTRY_PATH + a_szServiceName))
            {
                if (l_pKey == null || l_pKey.GetValue("ImagePath") == null)
                {
                    l_pError.SetError(1060, string.Format("The service {0} does not exist", a_szServiceName));
                    return l_pError;
                }
                a_szBinPath = (string)l_pKey.GetValue("ImagePath");
            }
            return l_pError;
        }

        /// <summary>Deletes the service; false with a message when it does not exist.</summary>
        public static bool Uninstall(string a_szServiceName, ref string a_szErrorMsg)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(ServiceController.SERVICES_REGISTRY_PATH + a_szServiceName);
                return true;
            }
            catch (Exception ex)
            {
                a_szErrorMsg = string.Format("Failed to uninstall the service {0}: {1}", a_szServiceName, ex.Message);
                return false;
            }
        }
    }

    public static class ServiceControlNetInterface
    {
        /// <summary>Kills every running process of those names; false when a kill fails.</summary>
        public static bool KillProcessList(string[] a_pProcessNames)
        {
            bool l_bStatus = true;
            foreach (string l_szName in a_pProcessNames)
            {
                foreach (Process l_pProcess in Process.GetProcessesByName(l_szName))
                {
                    try
                    {
                        l_pProcess.Kill();
                        l_pProcess.WaitForExit(5000);
                    }
                    catch (Exception)
                    {
                        l_bStatus = false;
                    }
                }
            }
            return l_bStatus;
        }
    }
}
