/*
 * Builds a read-only description of the running instance. PerformJob combines the instance config,
 * the resolved license key, the invocation context of the session and the names of every known
 * expectation and provider into one CatInstanceInfoDTO. CollectTelemetry adds nothing, so the
 * saved event carries only what CreateTelemetryEvent set plus any failure.
 */
using System;
using OBVATO.Cat.Core.Instance.CatCatalog;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using LicenseKeyStatus = OBVATO.Cat.Core.Instance.LicenseKeys.LicenseKeyStatus;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Providers;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

internal class GetCatInstanceCommand : CatCommand
{
    private readonly ICatProviderCatalog providerCatalog;
    private readonly ICatExpectationCatalog expectationCatalog;
    private readonly ICatInstanceManager catInstanceManager;

    public GetCatInstanceCommand(ILogger logger, ITelemetryService telemetryService, ICatProviderCatalog providerCatalog, ICatExpectationCatalog expectationCatalog, ICatInstanceManager catInstanceManager) : base(logger, telemetryService)
    {
        this.providerCatalog = providerCatalog;
        this.expectationCatalog = expectationCatalog;
        this.catInstanceManager = catInstanceManager;
    }

    public CatInstanceInfoDTO? CatInstanceInfo { get; private set; }
    protected override string CommandName => "get_cat_instance";
    protected override string ErrorMessage => "Failed to get information about CAT instance.";
    /// <summary>
    /// Throws a bare Exception when Invoke was given another parameter type.
    /// </summary>
    private GetCatInstanceCommandParameters Parameters => CatCommandParameters as GetCatInstanceCommandParameters ?? throw new Exception();

    protected override void CollectTelemetry()
    {

    }

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new GetCatInstanceEvent();
    }

    protected override void PerformJob()
    {
        // May be null, in which case the instance GUID and installation time are reported as null.
        CatInstanceConfig? config = catInstanceManager.Config;
        ResolvedLicenseKey resolved = catInstanceManager.ResolvedLicenseKey;
        // Plan and validity dates are shown only for a valid or expired key; any other status,
        // such as an unset key, leaves them null.
        bool hasKey = resolved.Status is LicenseKeyStatus.Valid or LicenseKeyStatus.Expired;
        InvocationContext context = Parameters.CatSession.InvocationContext;

        // Agent name and version stay null when the context has no agent host.
        CatInstanceInfo = new CatInstanceInfoDTO(
            InstanceGuid: config?.InstanceGuid,
            InstallationTimestamp: config?.InstallationTimestamp,
            LicenseKeyMasked: resolved.Status == LicenseKeyStatus.NotSet ? null : resolved.MaskedKey,
            LicenseKeySource: resolved.Source == LicenseKeySource.EnvironmentVariable ? "CAT_LICENSE_KEY environment variable" : null,
            LicenseKeyStatus: resolved.Status.ToString(),
            LicensePlan: hasKey ? resolved.Plan?.ToString() : null,
            LicenseValidFromUtc: hasKey ? resolved.ValidFrom : null,
            LicenseValidToUtc: hasKey ? resolved.ValidTo : null,
            AutomationPlatform: context.AutomationPlatform,
            AgentName: context.AgentHost?.Name,
            AgentVersion: context.AgentHost?.Version,
            CatTool: context.CatTool.ToString(),
            CatCoreVersion: context.CoreVersion,
            CatToolVersion: context.ToolVersion,
            OperatingSystemPlatform: context.OperatingSystemInfo.Platform,
            OperatingSystemVersion: context.OperatingSystemInfo.OsVersion,
            AvailableExpectations: string.Join(", ", expectationCatalog.All.Select(e => $"'{e.ExpectationName}'")),
            AvailableProviders: string.Join(", ", providerCatalog.All.Select(pi => pi.FullName)));
    }
}
