// Stand-in for the Windows service control manager's ServiceController: Mono's throws
// NotImplementedException for Status on Linux. A service is the key
// HKLM\SYSTEM\CurrentControlSet\Services\<name>; its state is the value "Status" there
// (a ServiceControllerStatus name, Stopped when absent).
using System;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : System.ComponentModel.Component
    {
        internal const string SERVICES_REGISTRY_PATH = "SYSTEM\\CurrentControlSet\\Services\\";

        private readonly string m_szServiceName;

        public ServiceController(string a_szServiceName)
        {
            m_szServiceName = a_szServiceName;
        }

        /// <summary>Throws InvalidOperationException for a service that does not exist.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey l_pKey = Registry.LocalMachine.OpenSubKey(SERVICES_REGISTRY_PATH + m_szServiceName))
                {
                    if (l_pKey == null)
                    {
                        throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", m_szServiceName));
                    }
                    return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)l_pKey.GetValue("Status", "Stopped"));
                }
            }
        }
    }
}
