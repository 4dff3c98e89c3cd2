using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Instance.Limitations;

/// <summary>
/// The portal refused the signed-in account's plan for this use of CAT.
/// </summary>
public class PlanInsufficientException : CatException
{
    public PlanInsufficientException(string message)
        : base(message, "Plan insufficient for the tool.")
    {
    }
}
