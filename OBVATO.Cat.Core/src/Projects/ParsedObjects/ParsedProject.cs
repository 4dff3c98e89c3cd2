using System.Collections.ObjectModel;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Projects.Loaders;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using Serilog;
namespace OBVATO.Cat.Core.Projects.ParsedObjects
{
    /// <summary>
    /// This is the container, where all parsed project definitions are stored.
    /// </summary>
    public record ParsedProject
        {
        /// <summary>
        /// Stores each argument as given, with no null or empty checks, so a property is null
        /// exactly when the caller passed null for it.
        /// </summary>
        public ParsedProject(
            ReadOnlyCollection<ListOfDataSources> ListsOfDataSources,
            ReadOnlyCollection<ListOfTests> ListsOfTests,
            ReadOnlyCollection<ListOfQueries> ListsOfQueries,
            DataSources DataSources,
            Tests Tests,
            Queries Queries,
            RootScalarSettings RootScalarSettings,
            ReadOnlyCollection<Output> Outputs)
        {
            this.ListsOfDataSources = ListsOfDataSources;
            this.ListsOfTests = ListsOfTests;
            this.ListsOfQueries = ListsOfQueries;
            this.DataSources = DataSources;
            this.Tests = Tests;
            this.Queries = Queries;
            this.RootScalarSettings = RootScalarSettings;
            this.Outputs = Outputs;
        }


        /// <summary>
        /// One or more queries returning Name, Provider and ConnectionString.
        /// They are evaluated in the order defined in project file.
        /// Points to SourceList objects defined in the project file.
        /// </summary>
        public ReadOnlyCollection<ListOfDataSources> ListsOfDataSources { get; init; }

        /// <summary>
        /// Similar to DataSourceLists are for DataSources.
        /// </summary>
        public ReadOnlyCollection<ListOfTests> ListsOfTests { get; init; }

        /// <summary>
        /// Similar to DataSourceLists are for DataSources.
        /// </summary>
        public ReadOnlyCollection<ListOfQueries> ListsOfQueries { get; init; }

        /// <summary>
        /// A container for a single DataSources section in a project file.
        /// It describes what data sources should be used in this project.
        /// </summary>
        public DataSources DataSources { get; init; }

        /// <summary>
        /// A container for a single Tests section in a project file.
        /// It describes what tests and queries should be used in this project.
        /// </summary>
        public Tests Tests { get; init; }

        /// <summary>
        /// A container for a single Queries section in a project file.
        /// It describes what queries should be used in this project.
        /// </summary>
        public Queries Queries { get; init; }

        /// <summary>
        /// Log path and other top-level settings.
        /// </summary>
        public RootScalarSettings RootScalarSettings { get; init; }

        /// <summary>
        /// Data transformations run after measurements.
        /// </summary>
        public ReadOnlyCollection<Output> Outputs { get; init; }

        /// <summary>
        /// Supports positional deconstruction, as in var (dataSourceLists, testLists, queryLists,
        /// dataSources, tests, queries, settings, outputs) = project. The out parameters follow the
        /// constructor's order, so construction and deconstruction mirror each other. Reordering
        /// one without the other changes which value each position receives. Every position has a
        /// distinct type, so callers that name their types stop compiling.
        /// </summary>
        public void Deconstruct(
            out ReadOnlyCollection<ListOfDataSources> ListsOfDataSources,
            out ReadOnlyCollection<ListOfTests> ListsOfTests,
            out ReadOnlyCollection<ListOfQueries> ListsOfQueries,
            out DataSources DataSources,
            out Tests Tests,
            out Queries Queries,
            out RootScalarSettings RootScalarSettings,
            out ReadOnlyCollection<Output> Outputs)
        {
            ListsOfDataSources = this.ListsOfDataSources;
            ListsOfTests = this.ListsOfTests;
            ListsOfQueries = this.ListsOfQueries;
            DataSources = this.DataSources;
            Tests = this.Tests;
            Queries = this.Queries;
            RootScalarSettings = this.RootScalarSettings;
            Outputs = this.Outputs;
        }
    }
}
