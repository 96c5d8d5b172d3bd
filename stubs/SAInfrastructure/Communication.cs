// Stand-in for the server communication of the maker's SAInfrastructure.dll (not to be had):
// a message is really sent, as an HTTP POST to the server (or RDS) URL taken from the agent
// config, plus the servlet name and the URL tail.
using System;
using System.IO;
using System.Net;
using FenbeRex.SAInfrastructure.AgentConfiguration;

namespace FenbeRex.SAInfrastructure.Communication
{
    public class ImplPostStructureEx
    {
        public string m_ActionDescription;
        public bool m_AddRdsNameToUrlTail;
        public bool m_bForceSendRequestInDisableAgentState;
        public bool m_bPost;
        public bool m_bUseRds;
        public string m_ContentType;
        public byte[] m_HandlerData;
        public string m_ServletName;
        public string m_UrlTail;
        public Action<bool> PostFinalizeOperationDelegate;
        public long SessionID;
    }

    /// <summary>The server or RDS that messages go to.</summary>
    public class CurrentServerRDSConf
    {
        public NetworkParameters m_pNetworkParameters;
        public bool m_UseRds;
        public bool m_RdsConfigured;
        public string m_CurrentRdsName;

        public void SetNetworkParameters(NetworkParameters a_pNetworkParameters)
        {
            m_pNetworkParameters = a_pNetworkParameters;
        }
    }

    public class PostToServerMsgQ
    {
        private CurrentServerRDSConf m_pCurrentServerRDSConf;
        private string m_szHttpServerUrl;

        public bool Init()
        {
            m_pCurrentServerRDSConf = null;
            m_szHttpServerUrl = null;
            return true;
        }

        /// <summary>Makes the given settings the current ones.</summary>
        public void FlipServerCommunicationSettings(ref CurrentServerRDSConf a_pCurrentServerRDSConf)
        {
            m_pCurrentServerRDSConf = a_pCurrentServerRDSConf;
        }

        /// <summary>Takes the URL of the current settings as the one to post to.</summary>
        public void CheckAndCopyNewHttpServerUrl()
        {
            if (m_pCurrentServerRDSConf != null && m_pCurrentServerRDSConf.m_pNetworkParameters != null
                && !string.IsNullOrEmpty(m_pCurrentServerRDSConf.m_pNetworkParameters.URL))
            {
                m_szHttpServerUrl = m_pCurrentServerRDSConf.m_pNetworkParameters.URL;
            }
        }

        /// <summary>True when the server answers 2xx.</summary>
        public bool PostToServer(ImplPostStructureEx a_pImplPostStructureEx)
        {
            if (string.IsNullOrEmpty(m_szHttpServerUrl))
            {
                return false;
            }
            string l_szUrl = string.Format("{0}/{1}{2}", m_szHttpServerUrl.TrimEnd('/'), a_pImplPostStructureEx.m_ServletName, a_pImplPostStructureEx.m_UrlTail);
            return HttpPost.Send(l_szUrl, a_pImplPostStructureEx.m_ContentType, a_pImplPostStructureEx.m_HandlerData);
        }
    }

    /// <summary>Serialized as XML into the activityLogEntry servlet.</summary>
    public class activityLogEntry
    {
        public string AssetId;
        public string AccountId;
        public string Description;
        public int ProtocolVersion;
        public string Type;
    }

    internal static class HttpPost
    {
        internal static bool Send(string a_szUrl, string a_szContentType, byte[] a_pBody)
        {
            try
            {
                HttpWebRequest l_pRequest = (HttpWebRequest)WebRequest.Create(a_szUrl);
                l_pRequest.Method = "POST";
                l_pRequest.ContentType = a_szContentType;
                l_pRequest.Timeout = 30000;
                l_pRequest.ContentLength = a_pBody.Length;
                using (Stream l_pStream = l_pRequest.GetRequestStream())
                {
                    l_pStream.Write(a_pBody, 0, a_pBody.Length);
                }
                using (HttpWebResponse l_pResponse = (HttpWebResponse)l_pRequest.GetResponse())
                {
                    return (int)l_pResponse.StatusCode / 100 == 2;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
