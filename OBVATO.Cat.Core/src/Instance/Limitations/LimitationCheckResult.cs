namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// The outcome of one check of a <see cref="Limitation"/>: whether it passed and the text to show the user.
/// </summary>
public sealed record LimitationCheckResult(bool CheckPassed, string Message)
{
    public static LimitationCheckResult Passed() => new(true, "");

    public static LimitationCheckResult Failed(string message) => new(false, message);
}
