/*
 * Turns parsed licence information into the plan the tool may use, falling back to Personal unless
 * the key both matches its signature and is currently Valid. It logs expiry warnings and plan
 * limits along the way. The chosen plan is also kept in the Plan property until the next GetPlan
 * call.
 */
using AppSoftware.LicenceEngine.Common;
using OBVATO.Cat.Core.Exceptions;
using Serilog;
using System;

namespace OBVATO.Cat.Core.Instance;

public class PlanChecker : IPlanChecker
{
    private ILogger logger;

    public PlanChecker(ILogger logger)
    {
        this.logger = logger;
    }

    public Plan Plan { get; private set; }

    public Plan GetPlan(LicenseKeyInfo licenseKeyInfo)
    {        
        this.Plan = licenseKeyInfo.IsMatching && licenseKeyInfo.Status == LicenseKeyStatus.Valid ? licenseKeyInfo.Plan : Plan.Personal;

        logger.Information($"License key: {licenseKeyInfo.ToString()}");

        if (licenseKeyInfo.Status == LicenseKeyStatus.Valid)
        {
            // Days from today (UTC) to ValidTo; for example, 45 gives an Information notice, 10
            // gives a Warning, and 90 gives no message.
            var daysRemaining = licenseKeyInfo.ValidTo.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
            
            if (daysRemaining <= 30)
            {
                logger.Warning($"You will need a new license key in {daysRemaining} days.");
            }
            else if (daysRemaining <= 60)
            {
                logger.Information($"You will need a new license key in {daysRemaining} days.");
            }
        }
        else
        {
            logger.Warning("The provided license key is not valid.");
        }

        // Logs the stored plan, which may be Personal even when the key states another plan.
        logger.Information("Plan: {plan}", Plan);

        if (Plan == Plan.Personal)
        {
            logger.Information("Personal plan can be used only interactively (no schedules, no CI/CD...) and with one execution thread. Consider upgrading to Business or Enterprise plan.");
        }

        if (Plan == Plan.Business)
        {
            logger.Information("Business plan can execute up to 600 tests per one run and leveragex max. 2 execution threads. Consider upgrading to Enterprise plan.");
        }

        return Plan;
    }
}
