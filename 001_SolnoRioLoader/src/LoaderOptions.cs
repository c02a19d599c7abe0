namespace SolnoRio.Loader
{
    /// <summary>
    /// Static, so one value is shared process-wide; InitialSection starts null until assigned.
    /// </summary>
    static class LoaderOptions
    {
        public static string InitialSection { get; set; }
        public static bool StartMinimized { get; set; }
    }
}
