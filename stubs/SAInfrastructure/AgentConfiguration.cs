// Stand-in for the agent configuration of the maker's SAInfrastructure.dll (not to be had):
// AgentConfigurationFile.xml holds the communication settings and handlers with named
// properties; it is read by LoadConf and written back by SetPropertiesValues.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FenbeRex.SAInfrastructure.AgentConfiguration
{
    using FenbeRex.SAInfrastructure.Error;

    [XmlRoot("AgentConfiguration")]
    public class AgentConfig
    {
        [XmlElement("AgentCommunication")]
        public AgentCommunication m_AgentCommunication;

        [XmlArray("Handlers"), XmlArrayItem("Handler")]
        public List<ConfigHandler> m_oHandlerList = new List<ConfigHandler>();

        public Error LoadConf(string a_szConfigFilePath)
        {
            Error l_pError = new Error();
            try
            {
                AgentConfig l_pLoaded;
                using (FileStream l_pStream = File.OpenRead(a_szConfigFilePath))
                {
                    l_pLoaded = (AgentConfig)new XmlSerializer(typeof(AgentConfig)).Deserialize(l_pStream);
                }
                m_AgentCommunication = l_pLoaded.m_AgentCommunication;
                m_oHandlerList = l_pLoaded.m_oHandlerList;
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
            }
            return l_pError;
        }

        internal void SaveConf(string a_szConfigFilePath)
        {
            using (FileStream l_pStream = new FileStream(a_szConfigFilePath, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(AgentConfig)).Serialize(l_pStream, this);
            }
        }
    }

    public class AgentCommunication
    {
        [XmlElement("AgentHttpConfig")]
        public AgentHttpConfig m_oAgentHttpConfig;

        [XmlElement("AgentSettingsConfig")]
        public AgentSettingsConfig m_oAgentSettingsConfig;
    }

    public class AgentHttpConfig
    {
        public string Account;
        public NetworkParameters FenbeRexServerNetworkParameters;
        public NetworkParameters FenbeRexRdsNetworkParameters;
        public string FenbeRexRdsName;
    }

    public class NetworkParameters
    {
        public string URL;
    }

    public class AgentSettingsConfig
    {
        [XmlElement("MachineIdConfig")]
        public MachineIdConfig m_oMachineIdConfig;
    }

    /// <summary>type names the method whose value is this machine's id.</summary>
    public class MachineIdConfig
    {
        [XmlAttribute]
        public string type;

        [XmlElement("MachineIdMethod")]
        public List<MachineIdMethod> m_oHandlerPropertyList = new List<MachineIdMethod>();
    }

    public class MachineIdMethod
    {
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string value;
    }

    public class ConfigHandler
    {
        [XmlAttribute]
        public string name;

        [XmlElement("Property")]
        public List<ConfigProperty> m_oPropertyList = new List<ConfigProperty>();
    }

    public class ConfigProperty
    {
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string value;
    }

    public static class ConfigurationHelper
    {
        /// <summary>Fails when no config is loaded or it lacks the handler or the property.</summary>
        public static Error GetPropertiesValue(AgentConfig a_pAgentConfig, string a_szHandlerName, string a_szPropertyName, ref string a_szValue)
        {
            Error l_pError = new Error();
            ConfigProperty l_pProperty = FindProperty(a_pAgentConfig, a_szHandlerName, a_szPropertyName, l_pError);
            if (l_pProperty != null)
            {
                a_szValue = l_pProperty.value;
            }
            return l_pError;
        }

        /// <summary>Sets an existing property and writes the whole config to a_szConfigFilePath.</summary>
        public static Error SetPropertiesValues(AgentConfig a_pAgentConfig, string a_szConfigFilePath, string a_szHandlerName, string a_szPropertyName, string a_szValue)
        {
            Error l_pError = new Error();
            ConfigProperty l_pProperty = FindProperty(a_pAgentConfig, a_szHandlerName, a_szPropertyName, l_pError);
            if (l_pProperty == null)
            {
                return l_pError;
            }
            try
            {
                l_pProperty.value = a_szValue;
                a_pAgentConfig.SaveConf(a_szConfigFilePath);
            }
            catch (Exception ex)
            {
                l_pError.SetError(ex);
            }
            return l_pError;
        }

        public static string GetRdsName(AgentConfig a_pAgentConfig)
        {
            return a_pAgentConfig.m_AgentCommunication.m_oAgentHttpConfig.FenbeRexRdsName;
        }

        private static ConfigProperty FindProperty(AgentConfig a_pAgentConfig, string a_szHandlerName, string a_szPropertyName, Error a_pError)
        {
            ConfigProperty l_pProperty = a_pAgentConfig == null ? null : a_pAgentConfig.m_oHandlerList
                .Where(h => h.name == a_szHandlerName)
                .SelectMany(h => h.m_oPropertyList)
                .FirstOrDefault(p => p.name == a_szPropertyName);
            if (l_pProperty == null)
            {
                a_pError.SetError(0, string.Format("No property {0} of the handler {1} in the agent config", a_szPropertyName, a_szHandlerName));
            }
            return l_pProperty;
        }
    }
}
