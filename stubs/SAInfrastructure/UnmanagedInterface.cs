// Stand-in for the Win32 calls of the maker's SAInfrastructure.dll (not to be had).
// MoveFileEx keeps its delayed deletes where Windows does: PendingFileRenameOperations under
// HKLM\SYSTEM\CurrentControlSet\Control\Session Manager (Mono emulates HKLM in files).
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace FenbeRex.SAInfrastructure.UnmanagedInterface
{
    using FenbeRex.SAInfrastructure.Error;

    [Flags]
    public enum MoveFileFlags
    {
        MOVEFILE_DELAY_UNTIL_REBOOT = 0x4
    }

    public static class ExternCalls
    {
        private const string SESSION_MANAGER_REGISTRY_PATH = "SYSTEM\\CurrentControlSet\\Control\\Session Manager";

        /// <summary>
        /// Appends the pair (file, target or "" to delete) to PendingFileRenameOperations, as
        /// Windows does for MOVEFILE_DELAY_UNTIL_REBOOT, the only flag handled here.
        /// </summary>
        public static bool MoveFileEx(string a_szExistingFileName, string a_szNewFileName, MoveFileFlags a_eFlags)
        {
            try
            {
                if ((a_eFlags & MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT) == 0)
                {
                    return false;
                }
                using (RegistryKey l_pKey = Registry.LocalMachine.CreateSubKey(SESSION_MANAGER_REGISTRY_PATH))
                {
                    List<string> l_pOperations = new List<string>((string[])l_pKey.GetValue("PendingFileRenameOperations", new string[0]));
                    l_pOperations.Add("\\??\\" + a_szExistingFileName);
                    l_pOperations.Add(a_szNewFileName == null ? string.Empty : "\\??\\" + a_szNewFileName);
                    l_pKey.SetValue("PendingFileRenameOperations", l_pOperations.ToArray(), RegistryValueKind.MultiString);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class ManagedToolLib
    {
        public bool BuildLogInInformationforLog(ref string a_szUserAndDomainName)
        {
            a_szUserAndDomainName = string.Format("Info: Running as user {0}\\{1}", Environment.UserDomainName, Environment.UserName);
            return true;
        }

        /// <summary>
        /// Reading a product code out of an MSI file is a Windows Installer facility that no
        /// package serves here, so the product code is always reported as not found.
        /// </summary>
        public Error GetPatchManagementAgentMsiPath(string a_szAgentInstallPath, ref string a_szProductGuid)
        {
            Error l_pError = new Error();
            l_pError.SetError(2, string.Format("No patch management agent MSI product code found under {0}", a_szAgentInstallPath));
            return l_pError;
        }
    }
}
