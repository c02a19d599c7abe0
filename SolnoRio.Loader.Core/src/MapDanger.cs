using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>How dangerous each map is, as the highest level of the monsters that spawn on it in numbers,
/// gathered from the game's own data.</summary>
public sealed class MapDanger
{
    private readonly Dictionary<int, int> _levels;

    private MapDanger( Dictionary<int, int> levels ) => _levels = levels;

    /// <summary>The highest level of the monsters that count on the map, zero when nothing dangerous spawns there.</summary>
    public int Level( int map ) => _levels.GetValueOrDefault( map );

    /// <summary>Whether the character would be walking into that map considerably stronger than it is.</summary>
    public bool TooStrongFor( int map, int characterLevel ) =>
        characterLevel > 0 && Level( map ) > characterLevel + Margin;

    /// <summary>
    /// Which maps to avoid on the way from one map to the other.
    /// <para>
    /// The lowest danger threshold, starting at <see cref="Margin"/> above the character, that still
    /// leaves a route is taken, so as many dangerous maps are avoided as the route can do without.
    /// When no threshold leaves a route, nothing is avoided.
    /// </para>
    /// </summary>
    public Func<int, bool> AvoidFor( PortalGraph graph, int from, int to, int characterLevel )
    {
        ArgumentNullException.ThrowIfNull( graph );
        // An unknown level (zero or below) avoids nothing, matching TooStrongFor, which is never
        // true then.
        if ( characterLevel <= 0 )
        {
            return _ => false;
        }
        var limit = characterLevel + Margin;
        // Thresholds are tried from lowest to highest. For example, a character at level 20 gives
        // a limit of 25, and map levels 30, 40 and 30 give the thresholds 25, 30 and 40.
        var thresholds = _levels.Values.Where( level => level > limit ).Distinct().Order()
            .Prepend( limit );
        foreach ( var threshold in thresholds )
        {
            // The first threshold that still leaves a route wins, so the fewest strong maps stay
            // allowed.
            if ( graph.Route( from, to, map => Level( map ) > threshold, teleporters: true ) is not null )
            {
                return map => Level( map ) > threshold;
            }
        }
        // Reached only when no threshold leaves a route. When levels above the limit exist, the
        // last threshold tried is the highest level, which avoids no map.
        return _ => false;
    }

    /// <summary>
    /// Reads <c>map monster:count ...</c> per line, with <c>#</c> starting a comment.
    /// <para>
    /// A monster counts only when at least <see cref="CommonCount"/> of it spawn on the map, and
    /// bosses never count.
    /// </para>
    /// </summary>
    public static MapDanger Parse( string text, Func<int, MonsterElement?> monster )
    {
        ArgumentNullException.ThrowIfNull( text );
        ArgumentNullException.ThrowIfNull( monster );
        var levels = new Dictionary<int, int>();
        foreach ( var line in text.Split( '\n', '\r' ) )
        {
            var parts = line.Split( '#' )[0].Split( ' ', StringSplitOptions.RemoveEmptyEntries );
            // NumberStyles.None takes digits only, with no sign or spaces, so lines with negative
            // or padded map ids are skipped.
            if ( parts.Length < 2 || !int.TryParse( parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var map ) )
            {
                continue;
            }
            var highest = 0;
            foreach ( var entry in parts.Skip( 1 ) )
            {
                var bits = entry.Split( ':' );
                // Entries of the wrong shape, and monsters spawning fewer than CommonCount times,
                // are skipped without error.
                if ( bits.Length != 2
                    || !int.TryParse( bits[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var vnum )
                    || !int.TryParse( bits[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var count )
                    || count < CommonCount )
                {
                    continue;
                }
                var kind = monster( vnum );
                // A number the lookup does not know gives null and is ignored, like a boss.
                if ( kind is not null && !kind.IsBoss )
                {
                    highest = Math.Max( highest, kind.Level );
                }
            }
            // A map with no counting monster stays out of the table, so Level reports zero for it.
            if ( highest > 0 )
            {
                // When a map appears on two lines, the later line replaces the earlier one.
                levels[map] = highest;
            }
        }
        return new MapDanger( levels );
    }

    /// <summary>The danger file shipped inside the assembly (<c>map-monsters.txt</c>).</summary>
    public static MapDanger Shipped( Func<int, MonsterElement?> monster )
    {
        using var stream = typeof( MapDanger ).Assembly.GetManifestResourceStream( "map-monsters.txt" );
        // A missing resource gives an empty table rather than an exception.
        if ( stream is null )
        {
            return None;
        }
        using var reader = new StreamReader( stream );
        return Parse( reader.ReadToEnd(), monster );
    }

    /// <summary>Danger that is not known: nothing is treated as worth avoiding.</summary>
    public static MapDanger None { get; } = new( [] );

    /// <summary>How many of a monster must spawn on a map before it counts: a lone one does not mark the map.</summary>
    public const int CommonCount = 3;

    /// <summary>How many levels above the character a map may be before it counts as too strong.</summary>
    public const int Margin = 5;
}
