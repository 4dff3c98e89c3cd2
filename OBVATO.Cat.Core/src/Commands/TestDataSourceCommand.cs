using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;

namespace OBVATO.Cat.Core.Commands {
    /// <summary>
    /// Implements the <c>test data_source "&lt;name&gt;"</c> command. Probes a data source
    /// to determine whether a CAT provider can be constructed from its configured
    /// (provider_type, provider_version) tuple and reach an answer against a placeholder
    /// query.
    /// </summary>
    /// <remarks>
    /// Probe shape:
    /// <list type="number">
    /// <item><description>
    /// Build a <see cref="Row"/> config from the data source's settings plus
    /// <c>Query = "SELECT 'cat' AS cat"</c>, <c>Timeout = 30</c>.
    /// </description></item>
    /// <item><description>
    /// Resolve the provider via <see cref="IProviderFactory.CreateProvider(string, string, Row?)"/>.
    /// Any exception during parsing or construction is captured as a
    /// <c>Success=false</c> test result (no exception propagated to the UI).
    /// </description></item>
    /// <item><description>
    /// Call the provider's <c>Test</c> method with
    /// <c>testName</c> and <c>providerTypeAndVersion</c>.
    /// </description></item>
    /// </list>
    /// </remarks>
    internal class TestDataSourceCommand : CatCommand {
        /// <summary>
        /// Per-probe query timeout in seconds.
        /// </summary>
        private const int ProbeTimeoutInSeconds = 30;

        /// <summary>
        /// The placeholder query executed against every data source under test.
        /// </summary>
        private const string PlaceholderQuery = "SELECT 'cat' AS cat";

        /// <summary>
        /// The result of the probe.
        /// </summary>
        public DataSourceTestResult? Result;

        private readonly IProviderFactory providerFactory;
        private readonly IPathResolver pathResolver;

        public TestDataSourceCommand(
            ILogger logger,
            ITelemetryService telemetryService,
            IProviderFactory providerFactory,
            IPathResolver pathResolver)
            : base(logger, telemetryService) {
            this.providerFactory = providerFactory;
            this.pathResolver = pathResolver;
        }

        /// <summary>
        /// Throws if the command was given parameters of any other type, so a mismatched parameter
        /// object fails on the first access.
        /// </summary>
        private TestDataSourceCommandParameters Parameters =>
            CatCommandParameters as TestDataSourceCommandParameters
            ?? throw new Exception();

        protected override string CommandName => "test_data_source";
        protected override string ErrorMessage => "Failed to test the data source.";

        protected override void CreateTelemetryEvent() {
            telemetryEvent = new TestDataSourceEvent();
        }

        protected override void CollectTelemetry() {
            // Relies on CreateTelemetryEvent having run first; any other event type is treated as
            // a programming error and throws.
            if (telemetryEvent is not TestDataSourceEvent ev) {
                throw new Exception();
            }
            // Both stay null when no result was produced, so telemetry can tell a missing result
            // from a failed probe.
            ev.Success = Result?.Success;
            ev.Duration = Result?.Duration;
        }

        protected override void PerformJob() {
            var dataSource = Parameters.DataSource;
            // Fetched before the try so provider details can be written to the event even when
            // construction later fails.
            var ev = telemetryEvent as TestDataSourceEvent
                   ?? throw new Exception();

            var stopwatch = Stopwatch.StartNew();
            // A null, empty or whitespace-only name becomes "(unnamed)", so both the result and
            // the provider label always carry some text.
            var testName = string.IsNullOrWhiteSpace(dataSource.NameRaw)
                ? "(unnamed)"
                : dataSource.NameRaw;

            // providerTypeAndVersion is passed verbatim to the factory and to the Test call.
            var providerTypeAndVersion = dataSource.ProviderTypeAndVersionRaw ?? "";

            Provider provider;
            try {
                // Surfaces the provider type + version in the telemetry event.
                var (parsedProviderType, parsedProviderVersion) = OBVATO.Cat.Core.Telemetry.Events.ProviderNameParsing.Parse(() => dataSource.ProviderTypeAndVersion);
                ev.Provider = parsedProviderType;
                ev.ProviderVersion = parsedProviderVersion;

                // Build the Row config from the data source's settings plus
                // the placeholder Query and the probe Timeout.
                var config = new Row($"test data source {testName}");
                // Settings are copied first so that Query and Timeout below overwrite any
                // same-named stored setting instead of colliding with it.
                foreach (var kvp in dataSource.Settings) {
                    config.Add(kvp.Key, kvp.Value);
                }
                config["Query"] = PlaceholderQuery;
                config["Timeout"] = ProbeTimeoutInSeconds;

                // Csv@2 and Excel@2 load their files as a run does, so a missing folder or
                // workbook fails the probe with the loader's message.
                if (DuckDbSourceFiles.IsCsv(dataSource) || DuckDbSourceFiles.IsExcel(dataSource)) {
                    var loader = new DuckDBLoader(pathResolver, logger);
                    try {
                        DuckDbSourceFiles.Load(dataSource, loader, pathResolver, logger);
                    } finally {
                        loader.CleanUp();
                    }
                }

                // Receives the raw string rather than the parsed pair; a null raw value arrives as
                // "".
                provider = providerFactory.CreateProvider(providerTypeAndVersion, "test data source " + testName, config);
            } catch (Exception ex) {
                // Unknown provider type / unsupported version / malformed provider_type
                // string / any other initialization failure lands here. Surface as a
                // failed probe rather than letting the command throw to the parent UI.
                Result = new DataSourceTestResult(
                    Name: testName,
                    Provider: providerTypeAndVersion,
                    Success: false,
                    Message: $"{Provider.MessageChain(ex)}",
                    Duration: stopwatch.Elapsed);
                // The duration covers only parsing and construction here; no query has been run.
                return;
            }

            // Errors from Test itself are not caught here and propagate to the base command.
            Result = provider.Test(testName, providerTypeAndVersion);
        }
    }
}
