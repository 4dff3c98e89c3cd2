namespace OBVATO.Cat.Core.Auth;

/// <summary>
/// Whether the portal's answer about the buyer's plan can be believed on this machine.
/// </summary>
public enum PlanAssertionStatus
{
    /// <summary>The answer arrived signed, has not expired, and is for the build reading it.</summary>
    Valid,
    /// <summary>
    /// Signed and readable, but past its expiry, so the plan it names is not used.
    /// </summary>
    Expired,

    /// <summary>Its signature is not the portal's, or is missing.</summary>
    InvalidSignature,

    /// <summary>It could not be read as an answer about the plan at all.</summary>
    Malformed,

    /// <summary>It is signed, but for a plan this build does not know by name.</summary>
    UnknownPlan,

    /// <summary>It is not a format version this build knows.</summary>
    UnsupportedVersion
}
