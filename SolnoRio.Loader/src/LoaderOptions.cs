namespace SolnoRio.Loader
{
    /// <summary>
    /// Static, so one value is shared process-wide; InitialSection starts null until assigned.
    /// </summary>
    static class LoaderOptions
    {
        public static string InitialSection { get; set; }
        public static bool StartMinimized { get; set; }
        /// <summary>The process name of the game clients to attach to, which also names their agents' pipes.</summary>
        public static string GameProcess { get; set; } = Platform.AgentPlatform.GameClientName;
    }
}
