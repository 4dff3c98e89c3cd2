/*
 * Turns each query list into query definitions by reading the rows its provider returns, in the
 * same steps as DataSourceLoader. For each list, ListSourcePreparation may set up a throwaway
 * DuckDB database, which is null for other providers. The factory supplies a provider bound to
 * that database when present, and every row read becomes a QueryDefinition tagged with the list's
 * ID. Definitions from all lists are gathered in list order, with progress messages at the start,
 * after each list and at the end. The provider and database are released after each list even when
 * it fails.
 */
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBVATO.Cat.Core.Projects.Loaders
{
    /// <summary>
    /// Loads queries from the query lists of the yaml project file.
    /// </summary>
    public class QueryLoader : IQueryLoader
    {
        private readonly IProviderFactory providerFactory;

        private readonly IDataSourceInitializerProvider dataSourceInitializerProvider;

        private readonly ILogger logger;

        private readonly IEventAggregator eventAggregator;


        public QueryLoader(
            IProviderFactory providerFactory,
            IDataSourceInitializerProvider dataSourceInitializerProvider,
            ILogger logger,
            IEventAggregator eventAggregator)
        {
            this.providerFactory = providerFactory;
            this.dataSourceInitializerProvider = dataSourceInitializerProvider;
            this.logger = logger;
            this.eventAggregator = eventAggregator;
        }

        public List<QueryDefinition> Load(IEnumerable<QueryList> queryLists)
        {
            // Starts progress at 0 of N; two lists give 0/2, 1/2, 2/2, then 2/2 marked complete.
            eventAggregator.PublishMessage(new ProgressMessage(this, "Loading queries.", false, 0, queryLists.Count()));

            List<QueryDefinition> queries = [];
            int counter = 0;

            foreach (QueryList queryList in queryLists)
            {
                // Order is 1-based in enumeration order.
                queryList.Order = counter + 1;
                counter++;
                logger.Debug("Loading queries from query list: {@queryList}", queryList);

                string settingsSourceName = $"Loading queries from list {queryList.FullName}. ";
                // Outside the try so the finally can release them; each stays null when Prepare or
                // GetProvider throws.
                Provider? provider = null;
                ListSourcePreparation? preparation = null;

                try
                {
                    // A DuckDB list runs in its own throwaway database. The preparation owns that
                    // database, so it is disposed in the finally block.
                    preparation = ListSourcePreparation.Prepare(
                        queryList.Settings,
                        queryList.ProviderNameAndVersion,
                        dataSourceInitializerProvider,
                        logger);
                    // With a preparation, the provider reads through the connection registered
                    // under its Name in the FirstQuery slot of the preparation's connection
                    // manager.
                    provider = preparation == null
                        ? providerFactory.GetProvider(queryList.ProviderNameAndVersion, settingsSourceName, queryList.Settings)
                        : providerFactory.GetProvider(
                            queryList.ProviderNameAndVersion,
                            settingsSourceName,
                            queryList.Settings,
                            preparation.Name,
                            preparation.ConnectionManager,
                            ConnectionSlot.FirstQuery);

                    int queriesCounter = 0;

                    while (provider.Read())
                    {
                        queriesCounter++;
                        // Row context for error messages; each row must then carry a value under
                        // the Name or DataSourceName synonyms, and a missing row or value throws
                        // into the catch below.
                        provider.Context = $"{settingsSourceName}Reading row # {queriesCounter}.";

                        (provider.GetCurrentRow() ?? throw new CatException())
                            .GetRequiredValue<string>(new SynonymSet(Synonyms.Name, Synonyms.DataSourceName), true);

                        QueryDefinition query = new(provider.GetCurrentRow(), queryList.QueryListID);

                        queries.Add(query);
                    }

                    logger.Information("Loaded {queryCounter} queries from query list {fullName} ", queriesCounter, queryList.FullName);

                    // No rows is only a warning, not an error.
                    if (queriesCounter == 0)
                    {
                        logger.Warning("This query list did not return any queries! CAT expects, that your query returns rows with columns QueryName, QueryText and DataSourceName. No row was returned.");
                    }
                }
                catch (Exception exception)
                {
                    string message = $"Failed to load queries from this list: {queryList.FullName}.\nFind 'Get List of Queries From' section and review Query, ConnectionString and Provider properties.";
                    string devMessage = "Failed to load queries from a query list.";

                    // Aborts the whole load, and queries from earlier lists are dropped with it.
                    throw new CatException(message, devMessage, exception);
                }
                finally
                {
                    // The provider is destroyed before the database it reads from is disposed.
                    ListSourcePreparation.Release(provider, preparation, logger);
                }

                // Only reached when the list loaded.
                eventAggregator.PublishMessage(
                    new ProgressMessage(this, "Loading queries.", false, counter, queryLists.Count()));
            }

            eventAggregator.PublishMessage(new ProgressMessage(this, "Loading queries.", true, counter, queryLists.Count()));

            return queries;
        }
    }
}
