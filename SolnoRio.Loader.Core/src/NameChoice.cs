using System.Windows.Input;

namespace SolnoRio.Loader.Core;

/// <summary>One name the search found, read as "Name (number)", and the command that adds its number.</summary>
public sealed record NameChoice(string Label, ICommand Command);
