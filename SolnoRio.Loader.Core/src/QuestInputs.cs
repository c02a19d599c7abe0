using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// What an account's behaviours take from outside its own session: the game's names and tables,
/// and the book of the group and the portal graph the accounts of a run share (each run's own
/// when not given), with what keeps the graph once it learned a portal (told the client's build).
/// </summary>
public sealed record QuestInputs(GameNames Names, GroupBook? Groups = null, PortalGraph? Portals = null, Action<string>? Learned = null);
