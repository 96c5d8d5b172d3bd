// Stand-in for the progress reporting of the maker's SAInfrastructure.dll (not to be had): the
// report-progress file's settings, and a status text posted to its ReportURL.
using System.Text;
using FenbeRex.SAInfrastructure.Communication;

namespace FenbeRex.SAInfrastructure
{
    /// <summary>Read from the report-progress file by XmlSerializer.</summary>
    public class ReportProgressParameters
    {
        public string ReportURL;
    }

    public class SendSnmpErrorLogHelper
    {
        /// <summary>False without parameters or a URL, or when the server does not answer 2xx.</summary>
        public bool SendLogToServerSnmpServlet(string a_szLogText, ReportProgressParameters a_pReportProgressParameters)
        {
            if (a_pReportProgressParameters == null || string.IsNullOrEmpty(a_pReportProgressParameters.ReportURL))
            {
                return false;
            }
            return HttpPost.Send(a_pReportProgressParameters.ReportURL, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(a_szLogText ?? string.Empty));
        }
    }
}
