namespace SolnoRio.Loader.Core;

/// <summary>The report service's wire contract.</summary>
public static class Supabase
{
    public static class Contract
    {
        /// <summary>The media type of a report batch: bare, as MediaTypeHeaderValue takes it.</summary>
        public const string JsonType = "application/json";
    }
}
