/*
 * Parses version text into numbers and an optional pre-release, and orders two versions for
 * `UpdateGate` to weigh the running loader against a manifest. `TryParse` only accepts text that
 * the whole generated pattern matches. `CompareTo` ranks the three numbers first, then the
 * pre-release identifiers one dot-separated part at a time. `ToString` writes the version back
 * without its build metadata.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// A semantic version (major.minor.patch, an optional pre-release after "-"), ordered by
/// SemVer 2.0 precedence: a pre-release comes before its release, and build metadata after "+"
/// is accepted and ignored.
/// </summary>
public readonly partial record struct SemVer(int Major, int Minor, int Patch, string? Prerelease = null) : IComparable<SemVer>
{
    public static bool TryParse(string? text, out SemVer value)
    {
        // On null or non-matching text the result stays default, 0.0.0, and false is returned.
        value = default;
        var match = text is null ? null : Pattern().Match(text);
        // The pattern caps each number at nine digits, so the int parses cannot overflow;
        // "1.2.3-rc.1+b7" gives 1, 2, 3 and "rc.1".
        if (match is not { Success: true }
            || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
            return false;
        value = new SemVer(major, minor, patch, match.Groups[4].Success ? match.Groups[4].Value : null);
        return true;
    }

    public int CompareTo(SemVer other)
    {
        var order = Major.CompareTo(other.Major);
        if (order == 0) order = Minor.CompareTo(other.Minor);
        if (order == 0) order = Patch.CompareTo(other.Patch);
        // Equal pre-releases, both null included, leave the numeric order as the answer.
        if (order != 0 || Prerelease == other.Prerelease) return order;
        // A release ranks above any of its pre-releases.
        if (Prerelease is null) return 1;
        if (other.Prerelease is null) return -1;
        var mine = Prerelease.Split('.');
        var theirs = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            var a = mine[i];
            var b = theirs[i];
            // The pattern forbids leading zeros, so a longer numeric identifier is the larger one:
            // "2" against "10" gives -1.
            var aNumber = a.All(char.IsAsciiDigit);
            var bNumber = b.All(char.IsAsciiDigit);
            // Numbers compare by value and rank below words; words compare in ASCII order.
            order = aNumber && bNumber ? a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b)
                : aNumber ? -1
                : bNumber ? 1
                : string.CompareOrdinal(a, b);
            if (order != 0) return Math.Sign(order);
        }
        // When all shared parts match, more identifiers rank higher: "alpha" is below "alpha.1".
        return mine.Length.CompareTo(theirs.Length);
    }

    /// <summary>
    /// Build metadata is not kept, so "1.0.0+x" prints "1.0.0".
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}") + (Prerelease is null ? "" : "-" + Prerelease);

    [GeneratedRegex(@"^(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})(?:-((?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$")]
    private static partial Regex Pattern();
}
