using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The loader's structured log: one JSON line per event (time, event name, fields) in a
/// <c>loader-*.log</c> file of <see cref="Directory"/>, the files <c>SupportReport</c> collects.
/// </summary>
public static class LoaderLog
{
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
    static readonly Lock Gate = new();

    /// <summary>The folder of the log files: the program's local data folder unless a test sets another.</summary>
    public static string Directory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SolnoRio");

    /// <summary>Raised after an error line is written, with its event name, exception and fields.</summary>
    public static event Action<string, Exception?, object?>? ErrorLogged;

    public static void Info(string eventName, object? fields = null) => Write(eventName, null, fields);

    public static void Error(string eventName, Exception? error, object? fields = null)
    {
        Write(eventName, error, fields);
        ErrorLogged?.Invoke(eventName, error, fields);
    }

    static void Write(string eventName, Exception? error, object? fields)
    {
        var line = new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.UtcNow,
            ["event"] = eventName,
            ["fields"] = fields,
        };
        if (error is not null)
        {
            line["error"] = error.GetType().FullName;
            line["message"] = error.Message;
        }
        string text;
        try { text = JsonSerializer.Serialize(line, Options); }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException)
        {
            line["fields"] = fields?.ToString();
            text = JsonSerializer.Serialize(line, Options);
        }
        lock (Gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, $"loader-{DateTime.UtcNow:yyyyMMdd}.log"), text + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
