namespace SolnoRio.Loader.Core;

using System.Runtime.CompilerServices;

/// <summary>
///     A single cell flagged on a room's minimap: its grid coordinates and the state the server
///     marks it with.
/// </summary>
public sealed record MinimapMark(int X, int Y, int State);
