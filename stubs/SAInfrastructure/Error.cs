// Stand-in for the Error type of the maker's SAInfrastructure.dll (not to be had): a success
// flag with the code and description of the last failure.
using System;

namespace FenbeRex.SAInfrastructure.Error
{
    public class Error
    {
        private int m_iErrorCode;

        public bool Success { get; private set; } = true;

        public string FenbeRexErrorDescription { get; private set; }

        public void SetError(int a_iErrorCode, string a_szDescription)
        {
            Success = false;
            m_iErrorCode = a_iErrorCode;
            FenbeRexErrorDescription = a_szDescription;
        }

        public void SetError(Exception a_pException)
        {
            SetError(a_pException.HResult, string.Format("{0}: {1}", a_pException.GetType().Name, a_pException.Message));
        }

        public void Reset()
        {
            Success = true;
            m_iErrorCode = 0;
            FenbeRexErrorDescription = null;
        }

        public string BuildErrorReport()
        {
            return string.Format("Error: code {0}, description: {1}", m_iErrorCode, FenbeRexErrorDescription);
        }
    }
}
