namespace FenbeRex.SAEmbeddedServices.AgentOperationUtility
{
    /// <summary>
    /// Argument positions of the copy mode: /c &lt;type&gt; &lt;mode&gt; [&lt;report-progress file&gt;].
    /// The member count is the full argument count, so the last argument is optional.
    /// </summary>
    public enum UnUnInstallAgentCopyMode
    {
        COPY_MODE_FLAG_ARG_INDEX = 0,
        COPY_UNINSTALL_TYPE_ARG_INDEX = 1,
        COPY_AGENT_INSTALLATION_PATH_ARG_INDEX = 2,
        COPY_REPORT_PROGRESS_PARAM_FILE_ARG_INDEX = 3
    }
}
