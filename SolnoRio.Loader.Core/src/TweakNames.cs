using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>The values the cheats page takes as typed text.</summary>
public static class TweakNames
{
    /// <summary>The fastest speed the speed tweak is given.</summary>
    public const int MaxSpeed = 59;

    /// <summary>The speed typed for the speed tweak: a whole number from 1 to <see cref="MaxSpeed"/>; null for anything else.</summary>
    public static int? TypedSpeed(string text)
        => int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var speed) && speed is >= 1 and <= MaxSpeed
            ? speed : null;
}
