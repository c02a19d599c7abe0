using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The agent's frame conventions shared by every parse: a frame names its <c>type</c>, carries its
/// <c>epochs</c>, and wraps each fact it observed as <c>{ "validity", "ageMs", "value" }</c>, where
/// validity is <c>valid</c>, <c>stale</c>, <c>unknown</c> or <c>rejected</c> and only a valid or
/// stale fact carries a value. A breach throws an exception the frame's own parse turns into
/// <see cref="InvalidDataException"/>.
/// </summary>
public static class FrameParsing
{
    /// <summary>The largest epoch a frame may carry: 2^53 − 1, exact through a reader of doubles.</summary>
    public const long MaxEpoch = 9_007_199_254_740_991;

    /// <summary>Whether the frame is an object whose string <paramref name="property"/> is exactly the value.</summary>
    public static bool Is(JsonElement frame, string property, ReadOnlySpan<byte> utf8Value) =>
        frame.ValueKind == JsonValueKind.Object
        && frame.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.ValueEquals(utf8Value);

    /// <summary>One named epoch, 0 to <see cref="MaxEpoch"/>.</summary>
    public static long Epoch(JsonElement epochs, string name)
    {
        long value = epochs.GetProperty(name).GetInt64();
        return value is >= 0 and <= MaxEpoch ? value : throw new InvalidDataException($"The {name} epoch is outside its range.");
    }

    /// <summary>The frame's <c>epochs</c> of session, character and scene.</summary>
    public static Epochs Epochs(JsonElement frame)
    {
        var epochs = frame.GetProperty("epochs");
        return new Epochs(Epoch(epochs, "session"), Epoch(epochs, "character"), Epoch(epochs, "scene"));
    }

    /// <summary>
    /// Decodes one observed-field wrapper. The value is read with <paramref name="parse"/> only
    /// when the fact is valid or stale, and is then required; an unknown or rejected fact holds none.
    /// </summary>
    public static ObservedField<T> Observed<T>(JsonElement field, Func<JsonElement, T> parse)
    {
        FieldValidity validity = Text(field, "validity") switch
        {
            "valid" => FieldValidity.Valid,
            "stale" => FieldValidity.Stale,
            "unknown" => FieldValidity.Unknown,
            "rejected" => FieldValidity.Rejected,
            var other => throw new InvalidDataException($"Unknown validity '{other}'."),
        };
        long age = field.GetProperty("ageMs").GetInt64();
        if (age < 0)
            throw new InvalidDataException("A fact's age is never negative.");
        return validity is FieldValidity.Valid or FieldValidity.Stale
            ? new ObservedField<T>(validity, age, parse(field.GetProperty("value")))
            : new ObservedField<T>(validity, age, default);
    }

    /// <summary>
    /// The field <paramref name="deltaMs"/> older. False, leaving <paramref name="aged"/> the field
    /// itself, when the delta is negative or the age would pass <see cref="long.MaxValue"/>.
    /// </summary>
    public static bool Aged<T>(ObservedField<T> field, long deltaMs, out ObservedField<T> aged)
    {
        ArgumentNullException.ThrowIfNull(field);
        aged = field;
        if (deltaMs < 0 || field.AgeMs > long.MaxValue - deltaMs)
            return false;
        aged = field with { AgeMs = field.AgeMs + deltaMs };
        return true;
    }

    /// <summary>The string property, or null when it is absent or null; another kind throws.</summary>
    public static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.GetString() : null;
}
