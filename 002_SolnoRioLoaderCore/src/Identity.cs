namespace SolnoRio.Loader.Core;

/// <summary>Who the agent's character is: its server id and level.</summary>
public sealed record Identity(int Id, int Level);
