namespace OBVATO.Cat.Core.Auth;

/// <summary>Today's check usage against the caller's plan limit.</summary>
public sealed record PortalChecksAnswer(int Used, int? Limit, DateOnly Day, DateTimeOffset ResetsAt);
