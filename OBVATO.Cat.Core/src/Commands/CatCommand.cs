/*
 * Base for commands. Invoke stores the parameters, has the subclass create a telemetry event, runs
 * PerformJob, then lets the subclass fill the event through CollectTelemetry and saves it.
 * Telemetry errors are only logged at debug level, while a PerformJob failure is attached to the
 * event and rethrown after saving.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

internal abstract class CatCommand
{
    protected readonly ILogger logger;
    protected TelemetryEvent? telemetryEvent;
    protected ITelemetryService telemetryService;
    /// <summary>
    /// Keeps the PerformJob failure so it can be added to the event and rethrown at the end of
    /// Invoke.
    /// </summary>
    private Exception? exception;

    protected abstract string CommandName { get; }
    protected abstract string ErrorMessage { get; }

    protected abstract void CreateTelemetryEvent();
    protected abstract void CollectTelemetry();
    protected abstract void PerformJob();

    public CatCommandParameters CatCommandParameters { get; private set; } = default!;

    protected CatCommand(ILogger logger, ITelemetryService telemetryService)
    {
        this.logger = logger;
        this.telemetryService = telemetryService;
    }

    public void Invoke(CatCommandParameters catCommandParameters)
    {
        // Set before any hook runs, because subclasses read their typed parameters from this
        // property.
        this.CatCommandParameters = catCommandParameters;
        
        try
        {
            CreateTelemetryEvent();
            
            // The throw is caught just below, so a missing event only disables telemetry and the
            // command still runs.
            if (telemetryEvent == null)
            {
                throw new Exception("The telemetry event was not created. For developer: did you forget to override createTelemetryEvent?");
            }
        }
        catch (Exception exception)
        {
            logger.Debug(exception, "Failed to create a telemetry event for command " + CommandName);
        }
        
        try
        {
            PerformJob();
        }
        catch (Exception ex)
        {
            this.exception = ex;
            logger.Error(ex, ex.Message);
        }

        try
        {
            try
            {
                // Runs even after PerformJob failed, so results may be partial; an error here goes
                // onto the event instead of stopping the save.
                CollectTelemetry();
            }
            catch (Exception ex)
            {
                telemetryEvent?.Exceptions.AddRange(ExceptionInfo.FromChain(ex));
            }

            if (telemetryEvent != null)
            {
                if (exception is PlanLimitExceededException planLimitExceededException)
                {
                    telemetryEvent.ReachedLimits = planLimitExceededException.Breaches
                        .Select(b => new ReachedLimitTelemetry(b.Limit.ToString(), b.Detail))
                        .ToList();
                }

                if (exception != null)
                {
                    telemetryEvent.Exceptions.AddRange(ExceptionInfo.FromChain(exception));
                }

                telemetryService.SaveTelemetryEvent(telemetryEvent);
                telemetryService.Flush();
            }
        }
        catch (Exception ex)
        {
            logger.Debug(ex, "Failed to collect telemetry: {message}", ex.Message);
        }

        if (exception != null)
        {
            // The job failure reaches the caller only after telemetry was saved and flushed.
            throw exception;
        }
    }
}
