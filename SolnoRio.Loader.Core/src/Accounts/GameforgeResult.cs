namespace SolnoRio.Loader.Core.Accounts;

/// <summary>
/// An answer of the account service or of the sign-in: the value, or the failure that stopped it.
/// </summary>
public sealed class GameforgeResult<T>
{
    private GameforgeResult(T value, GameforgeFailure? failure)
    {
        Value = value; Failure = failure;
    }

    public static GameforgeResult<T> Ok(T value) => new(value, null);

    public static GameforgeResult<T> Fail(GameforgeFailure failure) => new(default!, failure);

    public bool Succeeded => Failure is null;

    /// <summary>
    /// Null on success.
    /// </summary>
    public GameforgeFailure? Failure { get; }

    public T Value { get; }
}
