namespace FenbeRex.SAEmbeddedServices.AgentManagement
{
    /// <summary>
    /// Argument positions of an uninstall run, in the order the copy mode writes them:
    /// &lt;type&gt; &lt;mode&gt; &lt;agent path&gt; &lt;parent pid&gt; [&lt;report-progress file&gt;].
    /// The member count is the full argument count, so the last argument is optional.
    /// </summary>
    public enum UnUnInstallAgentRunningMode
    {
        UNINSTALL_TYPE_ARG_INDEX = 0,
        QUIET_MODE_ARG_INDEX = 1,
        AGENT_INSTALLATION_PATH_ARG_INDEX = 2,
        PARENT_PROCESS_ID_ARG_INDEX = 3,
        REPORT_PROGRESS_PARAM_FILE_ARG_INDEX = 4
    }
}
