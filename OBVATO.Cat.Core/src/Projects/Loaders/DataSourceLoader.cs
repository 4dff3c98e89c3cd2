/*
 * Turns each data source list into data source definitions by reading the rows its provider
 * returns. For every list, Load first asks ListSourcePreparation for a throwaway DuckDB database,
 * which is null for other providers. It then gets a provider from the factory, bound to that
 * database when there is one, and reads rows until Read returns false. Each row becomes one
 * DataSourceDefinition tagged with the list's ID, and rows from all lists are collected in list
 * order. Progress messages bracket the run and follow each list, and the provider and database are
 * released after each list whether it loaded or failed.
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
    /// Loads data sources from the list of data source providers and yaml project file.
    /// </summary>
    public class DataSourceLoader : IDataSourceLoader
    {
        private readonly IProviderFactory providerFactory;

        /// <summary>
        /// Passed to ListSourcePreparation.Prepare; this loader uses it for nothing else.
        /// </summary>
        private readonly IDataSourceInitializerProvider dataSourceInitializerProvider;

        private readonly ILogger logger;

        private readonly IEventAggregator eventAggregator;


        public DataSourceLoader(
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

        public IEnumerable<DataSourceDefinition> Load(IEnumerable<DataSourceList> dataSourceLists)
        {
            // Announces the start as 0 of N lists; with three lists the messages are 0/3, then
            // 1/3, 2/3 and 3/3 after each list, then 3/3 with the completion flag set.
            eventAggregator.PublishMessage(new ProgressMessage(this, "Loading data sources.", false, 0, dataSourceLists.Count()));

            List<DataSourceDefinition> dataSources = [];
            int counter = 0;

            foreach (DataSourceList dataSourceList in dataSourceLists)
            {
                // Order is 1-based and follows enumeration order, so the first list gets 1.
                dataSourceList.Order = counter + 1;
                counter++;
                logger.Debug("Loading data sources from data source list: {@dataSourceList}", dataSourceList);

                string settingsSourceName = $"Loading data sources from list {dataSourceList.FullName}. ";
                // Declared outside the try so the finally block can release them; either stays
                // null if Prepare or GetProvider throws, and Release skips nulls.
                Provider? provider = null;
                ListSourcePreparation? preparation = null;

                try
                {
                    // A DuckDB list runs in its own throwaway database. The preparation owns that
                    // database, so it is disposed in the finally block.
                    preparation = ListSourcePreparation.Prepare(
                        dataSourceList.Settings,
                        dataSourceList.ProviderNameAndVersion,
                        dataSourceInitializerProvider,
                        logger);
                    // With a preparation, the provider reads through the preparation's connection
                    // manager, using the connection registered under its Name in the FirstQuery
                    // slot, so the list's query runs inside that initialized database.
                    provider = preparation == null
                        ? providerFactory.GetProvider(dataSourceList.ProviderNameAndVersion, settingsSourceName, dataSourceList.Settings)
                        : providerFactory.GetProvider(
                            dataSourceList.ProviderNameAndVersion,
                            settingsSourceName,
                            dataSourceList.Settings,
                            preparation.Name,
                            preparation.ConnectionManager,
                            ConnectionSlot.FirstQuery);

                    int dataSourcesCounter = 0;

                    while (provider.Read())
                    {
                        dataSourcesCounter++;
                        // The context names the list and row number for error messages; the row
                        // must then exist and carry a Name or DataSourceName value, otherwise the
                        // exception is wrapped by the catch below.
                        provider.Context = $"{settingsSourceName}Reading row # {dataSourcesCounter}.";

                        (provider.GetCurrentRow() ?? throw new CatException())
                            .GetRequiredValue<string>(new SynonymSet(Synonyms.Name, Synonyms.DataSourceName), true);

                        DataSourceDefinition dataSource = new(provider.GetCurrentRow(), dataSourceList.DataSourceListID);

                        dataSources.Add(dataSource);
                    }

                    logger.Information("Loaded {dataSourcesCounter} data source(s) from data source list {fullName} ", dataSourcesCounter, dataSourceList.FullName);

                    // The names of all data sources loaded so far, to show in logs.
                    logger.Information(
                        "Loaded data sources names: {allDataSourcesNames}", 
                        string.Join(", ", dataSources.Select(ds => "'" + ds.Name + "'")));

                    // An empty list is only a warning, and loading goes on with the next list.
                    if (dataSourcesCounter == 0)
                    {
                        logger.Warning("This data source list did not return any data sources! CAT expects, that your query returns rows with columns Name, Provider and ConnectionString. No row was returned.");
                    }
                }
                catch (Exception exception)
                {
                    string message = $"Failed to load data sources from this list: {dataSourceList.FullName}.\nFind 'Get List of Data Sources From' section and review Query, ConnectionString and Provider properties.";
                    string devMessage = "Failed to load data sources from a data source list.";

                    // Any failure, including the name check above, aborts the whole load, and data
                    // sources read from earlier lists are not returned.
                    throw new CatException(message, devMessage, exception);
                }
                finally
                {
                    // Destroys the provider before disposing the database it reads from; runs on
                    // success and on failure.
                    ListSourcePreparation.Release(provider, preparation, logger);
                }

                // Reached only when the list loaded, since the catch rethrows.
                eventAggregator.PublishMessage(
                    new ProgressMessage(this, "Loading data sources.", false, counter, dataSourceLists.Count()));
            }

            eventAggregator.PublishMessage(new ProgressMessage(this, "Loading data sources.", true, counter, dataSourceLists.Count()));

            return dataSources;
        }
    }
}
