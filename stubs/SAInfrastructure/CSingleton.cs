// Stand-in for CSingleton of the maker's SAInfrastructure.dll (not to be had): one shared
// instance of T per process.
namespace FenbeRex.SAInfrastructure
{
    public static class CSingleton<T> where T : class, new()
    {
        private static readonly object m_pLock = new object();
        private static T m_pInstance;

        public static T CreateInstance()
        {
            lock (m_pLock)
            {
                if (m_pInstance == null)
                {
                    m_pInstance = new T();
                }
                return m_pInstance;
            }
        }
    }
}
