/*
 * Builds the result sinks for a test run from the output definitions and then drives them through
 * their lifecycle. A definition that names a database is matched to a data source by name, gets a
 * table or stored-procedure target, and is resolved from a child Autofac scope as the output type
 * mapped from that data source's provider and version. Other definitions with File, Format or Path
 * set become file outputs chosen by format. Every later method walks the Outputs list, so
 * CreateOutputs has to run first; OutputWorkers is filled only by CreateOutputWorkers.
 */
using Autofac;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Outputs.Json;
using OBVATO.Cat.Core.Outputs.Trx;
using OBVATO.Cat.Core.Outputs.Utils;
using OBVATO.Cat.Core.Outputs.Yaml;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBVATO.Cat.Core.Outputs
{
    public class OutputManager
    {
        private readonly IEnumerable<OutputDefinition> outputDefinitions;
        /// <summary>
        /// Searched by name to find the data source a database output writes to.
        /// </summary>
        private readonly IEnumerable<OBVATO.Cat.Core.Projects.DataSourceDefinition> dataSourceDefinitions;
        private readonly ILogger logger;
        private readonly DatabaseObjectNameParser databaseNameParser;
        private readonly IPathResolver pathResolver;
        /// <summary>
        /// A child scope is opened from this container scope for each database output that is
        /// resolved.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        /// <summary>
        /// Filled by CreateOutputs in definition order; every later lifecycle method iterates it in
        /// that same order.
        /// </summary>
        public readonly List<Output> Outputs = new List<Output>();
        /// <summary>
        /// Flat list of the workers of all outputs, appended to by CreateOutputWorkers and never
        /// cleared here.
        /// </summary>
        public readonly List<OutputWorker> OutputWorkers = new List<OutputWorker>();

        public OutputManager(
            IEnumerable<OutputDefinition> outputDefinitions, 
            IEnumerable<OBVATO.Cat.Core.Projects.DataSourceDefinition> dataSourceDefinitions,
            ILogger logger,
            DatabaseObjectNameParser databaseNameParser,
            IPathResolver pathResolver,
            ILifetimeScope lifetimeScope)
        {
            this.outputDefinitions = outputDefinitions;
            this.dataSourceDefinitions = dataSourceDefinitions;
            this.logger = logger;
            this.databaseNameParser = databaseNameParser;
            this.pathResolver = pathResolver;
            this.lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// A definition with Database set always takes the database branch, even if File or Format
        /// is also set. A definition with none of Database, File, Format or Path set is skipped
        /// without a message.
        /// </summary>
        public void CreateOutputs()
        {
            foreach (var outputDefinition in this.outputDefinitions)
            {
                if (outputDefinition.Database != null && outputDefinition.Database != null)
                {
                    // If several data sources match the name, the first one in the sequence is
                    // used.
                    var dataSourceDefinition = dataSourceDefinitions.FirstOrDefault(ds => NameMatching.Same(ds.Name, outputDefinition.Database));
                    if (dataSourceDefinition == null)
                    {
                        // The doubled braces in the interpolated string leave a literal {name}
                        // placeholder, which Serilog fills from the database name argument.
                        this.logger.Error($"Output to database is set to a non-existing data source name: {{name}}.", outputDefinition.Database);
                        throw new CatException($"Output to database is set to a non-existing data source name: '{outputDefinition.Database}'.", "Output to database is set to a non-existing data source name.");
                    }

                    DatabaseOutputType databaseOutputType;
                    // Table wins when both are set, and whitespace-only counts as unset. For
                    // example, Table "Results" with StoredProcedure "usp_Save" gives a Table
                    // target.
                    if (!string.IsNullOrWhiteSpace(outputDefinition.Table))
                        databaseOutputType = DatabaseOutputType.Table;
                    else if (!string.IsNullOrWhiteSpace(outputDefinition.StoredProcedure))
                        databaseOutputType = DatabaseOutputType.StoredProcedure;
                    else
                        throw new CatException($"Either 'Table' or 'StoredProcedure' property needs to be defined for database output '{outputDefinition.Database}'", $"Either 'Table' or 'StoredProcedure' property needs to be defined for database output.");

                    // The mapped type is resolved from the container below, so it must be
                    // registered there, as OutputsModule does for each provider, and it must
                    // derive from DatabaseOutput for the cast to succeed.
                    var outputType = DatabaseOutputTypeMapper.GetOutputType(dataSourceDefinition.ProviderTypeAndVersion);

                    // Takes the name that matches the target kind chosen above; the default arm
                    // only matters for enum values other than the two handled here.
                    string tableOrProcedureName = databaseOutputType switch
                    {
                        DatabaseOutputType.Table => outputDefinition.Table!,
                        DatabaseOutputType.StoredProcedure => outputDefinition.StoredProcedure!,
                        _ => throw CatException.Safe("Unknown database output object type."),
                    } ?? throw CatException.Safe("Unknown database output object type.");

                    using (var scope = lifetimeScope.BeginLifetimeScope())
                    {
                        try
                        {
                            // The parameter names must match the constructor parameter names of
                            // the resolved type exactly, or Autofac will not supply these values.
                            var output = (DatabaseOutput)scope.Resolve(outputType, new NamedParameter("dataSource", dataSourceDefinition), new NamedParameter("databaseOutputType", databaseOutputType), new NamedParameter("tableOrProcedureName", tableOrProcedureName));
                            Outputs.Add(output);
                        }
                        catch (Autofac.Core.DependencyResolutionException ex) when (ex.InnerException != null)
                        {
                            // Autofac wraps constructor failures in DependencyResolutionException,
                            // possibly several layers deep. This loop unwraps down to the first
                            // cause that is not an Autofac exception, so callers see the output's
                            // own error.
                            Exception innerException = ex.InnerException;
                            while (innerException is Autofac.Core.DependencyResolutionException && innerException.InnerException != null)
                            {
                                innerException = innerException.InnerException;
                            }
                            // Rethrows the unwrapped exception and keeps its original stack trace.
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(innerException).Throw();
                            throw;
                        }
                    }
                }
                else if(!string.IsNullOrWhiteSpace(outputDefinition.File) || !string.IsNullOrWhiteSpace(outputDefinition.Format) || !string.IsNullOrWhiteSpace(outputDefinition.Path))
                {
                    // The format is compared trimmed and lower-cased, so " JSON " selects json.
                    // File takes precedence over Path. A definition with File set but no Format
                    // falls through to the unknown-format error.
                    if(outputDefinition.Format?.ToLower().Trim() == "json")
                    {
                        Outputs.Add(new JsonOutput(pathResolver, outputDefinition.File ?? outputDefinition.Path, logger));
                    }
                    else if(outputDefinition.Format?.ToLower().Trim() == "yaml")
                    {
                        Outputs.Add(new YamlOutput(pathResolver, outputDefinition.File ?? outputDefinition.Path, logger));
                    }
                    else if (outputDefinition.Format?.ToLower().Trim() == "trx")
                    {
                        Outputs.Add(new TrxOutput(pathResolver, outputDefinition.File ?? outputDefinition.Path, logger));
                    }
                    else if (outputDefinition.Format?.ToLower().Trim() == "junit")
                    {
                        Outputs.Add(new Outputs.JUnit.JUnitOutput(pathResolver, outputDefinition.File ?? outputDefinition.Path, logger));
                    }
                    else if (outputDefinition.Format?.ToLower().Trim() == "xlsx")
                    {
                        Outputs.Add(new OBVATO.Cat.Core.Outputs.Xlsx.XlsxOutput(pathResolver, outputDefinition.File ?? outputDefinition.Path, logger));
                    }
                    else
                    {
                        // Lists the accepted format names in the error message.
                        throw new Exception("Unknown format of output file: " + outputDefinition.Format + ". Supported formats  are: json, yaml, trx, junit, xlsx.");
                    }

                }
            }

        }

        /// <summary>
        /// Each output builds its workers from the thread count and project name, and its
        /// OutputWorkers are then added to the manager's combined list.
        /// </summary>
        public void CreateOutputWorkers(int numberOfThreads, string projectName)
        {
            foreach(var output in this.Outputs)
            {
                output.CreateWorkers(numberOfThreads, projectName);
                this.OutputWorkers.AddRange(output.OutputWorkers);
            }
        }

        /// <summary>
        /// Prepares outputs for startgetting results. For example creates connection or opens a file.
        /// </summary>
        public void Prepare()
        {
            // Outputs are initialized in creation order, and an exception from one stops the loop
            // before the later outputs.
            foreach (var output in this.Outputs)
            {
                output.Initialize();
            }
        }

        /// <summary>
        /// Releases connections to outputs.
        /// </summary>
        public void Release()
        {
            // Called once per output in creation order; no exception handling here, so one failing
            // Release ends the loop.
            foreach (var output in this.Outputs)
            {
                output.Release();
            }
        }

        /// <summary>
        /// Completes outputs for example flushes or saves an output file.
        /// </summary>
        public void Complete(TestExecutionSummary summary)
        {
            logger.Information("Going to finalize outputs.");

            // Each output gets the same summary object, in creation order.
            foreach (var output in this.Outputs)
            {
                output.Complete(summary);
            }
        }
    }
}
