namespace OBVATO.Cat.Core;

/// <summary>
/// What <c>GetCatInstance</c> reports about this CAT instance: its identity, the license key (masked), where and how it runs, and what it can
/// test with. Plan and validity are null unless the key is valid or expired.
/// </summary>
public sealed record CatInstanceInfoDTO(
    Guid? InstanceGuid,
    DateTime? InstallationTimestamp,
    string? LicenseKeyMasked,
    string? LicenseKeySource,
    string? LicenseKeyStatus,
    string? LicensePlan,
    DateOnly? LicenseValidFromUtc,
    DateOnly? LicenseValidToUtc,
    string? AutomationPlatform,
    string? AgentName,
    string? AgentVersion,
    string CatTool,
    string? CatCoreVersion,
    string? CatToolVersion,
    string? OperatingSystemPlatform,
    string? OperatingSystemVersion,
    string AvailableExpectations,
    string AvailableProviders);
