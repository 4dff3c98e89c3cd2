/*
 * Resolves which data source to use, times one call to the command executor and keeps its result,
 * then turns that result into telemetry. PerformJob stores the chosen data source and the elapsed
 * time in fields that CollectTelemetry reads later. Each of them stays null if the lookup throws
 * before it is set, and CollectTelemetry then leaves the provider and duration out.
 */
using System.Diagnostics;
using OBVATO.Cat.Core.Expectations.Utils;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Runs a command (a query) on one of the project's data sources and hands back what it returned.
/// </summary>
internal class InvokeCommandCommand : CatCommand
{
    private readonly ICommandExecutor commandExecutor;

    public InvokeCommandCommand(ILogger logger, ITelemetryService telemetryService, ICommandExecutor commandExecutor) : base(logger, telemetryService)
    {
        this.commandExecutor = commandExecutor;
    }

    public CommandResult? Result { get; private set; }

    protected override string CommandName => "invoke_command";
    protected override string ErrorMessage => "Failed to invoke the command.";

    private InvokeCommandCommandParameters Parameters => CatCommandParameters as InvokeCommandCommandParameters
                                                         ?? throw new Exception("Expected InvokeCommandCommandParameters");

    /// <summary>
    /// Set by PerformJob and read by CollectTelemetry; null when no data source was resolved.
    /// </summary>
    private DataSourceDefinition? dataSource;
    /// <summary>
    /// Covers only the executor call, not the data-source lookup.
    /// </summary>
    private TimeSpan? duration;

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new InvokeCommandEvent();
    }

    protected override void PerformJob()
    {
        // A null list is treated as empty, so a project without data sources gets the "no data
        // source" error rather than a null reference.
        var dataSources = Parameters.DataSourceDefinitions?.ToList() ?? new List<DataSourceDefinition>();

        // With no name the project's first data source is used.
        dataSource = string.IsNullOrWhiteSpace(Parameters.DataSourceName)
            ? dataSources.FirstOrDefault() ?? throw new Exception("The project defines no data source to run the command on.")
            : DataSourceResolver.Find(dataSources, Parameters.DataSourceName)
              ?? throw new Exception($"Unknown data source '{Parameters.DataSourceName}'. Only these data sources are defined: " +
                                     string.Join(", ", DataSourceResolver.KnownNames(dataSources).Select(n => $"'{n}'")) + ".");

        var stopwatch = Stopwatch.StartNew();
        // The full list goes to the executor as well as the chosen data source.
        Result = commandExecutor.InvokeCommand(Parameters.Command, dataSource, dataSources);
        duration = stopwatch.Elapsed;
    }

    protected override void CollectTelemetry()
    {
        InvokeCommandEvent invokeCommandEvent = telemetryEvent as InvokeCommandEvent ?? throw new Exception();
        // Only the length of the command text is recorded, never the text; a null command counts
        // as 0.
        invokeCommandEvent.CommandTextLength = Parameters.Command?.Length ?? 0;
        invokeCommandEvent.CommandDuration = duration;
        // These stay null when there is no result or no table, which keeps "no data" apart from an
        // empty table with 0 rows.
        invokeCommandEvent.RowCount = Result?.Data?.Rows.Count;
        invokeCommandEvent.ColumnCount = Result?.Data?.Columns.Count;

        if (dataSource != null)
        {
            // The provider name and its version are split out of the data source's combined
            // provider string.
            var (provider, providerVersion) = ProviderNameParsing.Parse(() => dataSource.ProviderTypeAndVersion);
            invokeCommandEvent.Provider = provider;
            invokeCommandEvent.ProviderVersion = providerVersion;
        }

        if (Result?.Exception != null)
        {
            // The result's exception is recorded together with the chain FromChain builds from it.
            invokeCommandEvent.Exceptions.AddRange(ExceptionInfo.FromChain(Result.Exception));
        }
    }
}
