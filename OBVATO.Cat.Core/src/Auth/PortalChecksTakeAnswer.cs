namespace OBVATO.Cat.Core.Auth;

/// <summary>A take against the daily check budget: how many were granted and the usage afterwards.</summary>
public sealed record PortalChecksTakeAnswer(int Granted, PortalChecksAnswer Count);
