namespace SolnoRio.Loader.Core;

/// <summary>
/// One fact the agent observed: how sure it is of it, how old it is, and its value when it has one
/// (a valid or stale fact).
/// </summary>
public sealed record ObservedField<T>(FieldValidity Validity, long AgeMs, T? Value)
{
    public bool HasValue => Value is not null;
}
