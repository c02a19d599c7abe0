using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Translates a fixed catalog of window strings - every label, description, button and status line
/// of this loader on one side, and what it reads as in French on the other; a string not in the
/// catalog reads back exactly as it was written, so a page is correct before its translation lands.
/// </summary>
/// <remarks>
/// <para>English is not translated - it is the catalog's own key. A name read from the client - say,
/// a monster - stays exactly as written: only what the loader <em>says</em> is translated.</para>
/// <para>The catalog is keyed on the English text <em>exactly as written</em> - the same string the
/// settings carry in their models and the pages write in theirs - so one string has one translation
/// and there is nothing else to keep in step with. The translation is a flat map, and a string with
/// no entry is left as it was written.</para>
/// </remarks>
public static class UiText
{
    /// <summary>Follow the language of the account running the loader - French for every French one.</summary>
    public const string Automatic = "Automatic";

    public const string English = "English";
    /// <summary>
    /// Written as an escape so the value does not depend on how the source file is saved. It must
    /// equal the option stored in settings.
    /// </summary>
    public const string French = "Fran\u00e7ais";

    /// <summary>Whether the text on screen is French right now - a toggle reads this, not the setting.</summary>
    public static bool IsFrench { get; private set; }

    /// <summary>
    /// Raised only when the language actually flips, not on every call to Use.
    /// </summary>
    public static event Action? Changed;

    /// <summary>The French catalog - English keys, translated values; a key with no entry keeps its English.</summary>
    public static IReadOnlyDictionary<string, string> FrenchTexts => s_french.Value;

    /// <summary>Pick the language the window reads in - <see cref="Automatic"/> asks the running account.</summary>
    public static void Use(string choice, CultureInfo? system = null)
    {
        // Anything but the two fixed names, Automatic included, follows the UI culture. Only the
        // two-letter code is compared, so fr-FR and fr-CA both read French.
        bool french = choice switch
        {
            French => true,
            English => false,
            _ => (system ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "fr",
        };

        // This must stay ahead of the assignment. Otherwise every call would make all listeners
        // re-read every string.
        if (french == IsFrench ) return;
        IsFrench = french;
        Changed?.Invoke();
    }

    /// <summary>A window string as it reads now - <paramref name="english"/> itself when there is no translation.</summary>
    public static string T(string english) =>
        IsFrench && !string.IsNullOrEmpty(english) && FrenchTexts.TryGetValue(english, out string? translated)
            ? translated
            : english;

    /// <summary>A status line as it reads now - the English format re-read through the catalog, then filled in.</summary>
    public static string F(string englishFormat, params object[] values)
    {
        try
        {
            // The current culture is used, so numbers follow the user's locale rather than the
            // window language.
            return string.Format(CultureInfo.CurrentCulture, T(englishFormat), values);
        }
        catch (FormatException)
        {
            // A translation that traded a placeholder away must never cost the line itself.
            return string.Format(CultureInfo.CurrentCulture, englishFormat, values);
        }
    }

    /// <summary>One language, from the JSON embedded in this assembly.</summary>
    private static IReadOnlyDictionary<string, string> Load(string name)
    {
        using Stream? stream = typeof(UiText).Assembly.GetManifestResourceStream(name);
        // With no embedded catalog, every string reads back as its English.
        if (stream is null) return new Dictionary<string, string>();

        using JsonDocument json = JsonDocument.Parse(stream);
        // Ordinal comparison, so keys must match the English exactly, case included.
        Dictionary<string, string> translation = new(StringComparer.Ordinal);
        foreach (JsonProperty pair in json.RootElement.EnumerateObject())
        {
            // A JSON null keeps the English key. Any non-string value makes GetString throw.
            translation[pair.Name] = pair.Value.GetString() ?? pair.Name;
        }

        return translation;
    }

    /// <summary>
    /// The resource is parsed once, on the first French lookup, and never for English alone.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> s_french =
        new(() => Load("fr.json"));
}

/// <summary>
/// Times one run of a UI pipeline, declared on the stack - <see cref="Dispose"/> writes a ui.slow
/// line when the run took <see cref="WorthWritingMs"/> or longer, and nothing otherwise.
/// </summary>
public readonly struct UiTiming : IDisposable
{
    private readonly string _pipeline;

    /// <summary>The shortest run, in milliseconds, worth a ui.slow line.</summary>
    private const long WorthWritingMs = 50;

    private readonly long _startedAt;

    /// <summary>
    /// Names the pipeline and starts its clock. <c>using var</c>, then <see cref="Dispose"/> at the end.
    /// </summary>
    /// <param name="name">The pipeline: what a reader asks for when one of its runs is slow.</param>
    public UiTiming(string name)
    {
        _pipeline = name;
        // TickCount64 is a monotonic millisecond count, unaffected by changes to the wall clock.
        _startedAt = Environment.TickCount64;
    }

    /// <summary>
    /// Writes one ui.slow with the pipeline and the milliseconds when the run took past the
    /// threshold. A fast run is dropped, not written as 0 - it is the common case.
    /// </summary>
    public void Dispose()
    {
        // A start at 1000 and an end at 1049 gives 49, so nothing is written. At 1050 the line
        // carries Tookms 50.
        long took = Environment.TickCount64 - _startedAt;
        if (took < WorthWritingMs)
        {
            return;
        }

        LoaderLog.Info("ui.slow", new { Pipeline = _pipeline, Tookms = took });
    }
}
