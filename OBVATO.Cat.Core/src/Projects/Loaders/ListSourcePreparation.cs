using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Executors.Initializers;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using Serilog;
using System;
using System.Collections.Generic;

namespace OBVATO.Cat.Core.Projects.Loaders
{
    /// <summary>
    /// A DuckDB-backed data source list or query list gets its own throwaway DuckDB connection, initialized from the list's settings before the list is read
    /// and disposed after it. The connection is registered under <see cref="SourceName"/>.
    ///
    /// Used only where the provider is DuckDB; otherwise <see cref="Prepare"/> returns null and the provider is created the way it always was.
    /// </summary>
    public sealed class ListSourcePreparation : IDisposable
    {
        /// <summary>
        /// The name CAT gives the connection of a list running in its own DuckDB.
        /// </summary>
        public const string SourceName = "main";

        private readonly ILogger logger;


        // PRIVATE constructor
        private ListSourcePreparation(IConnectionManager connectionManager, ILogger logger)
        {
            this.ConnectionManager = connectionManager;
            this.logger = logger;
        }

        /// <summary>
        /// The name of the connection this preparation registered.
        /// </summary>
        public string Name => SourceName;

        /// <summary>
        /// The connection manager the list's own DuckDB is registered with; <see cref="Name"/> is a key in it.
        /// </summary>
        public IConnectionManager ConnectionManager { get; }


        // PUBLIC
        /// <summary>
        /// Initializes a throwaway DuckDB connection from the list's settings.
        ///
        /// Returns null when the provider is not DuckDB -- the list is then created the way it always was.
        /// </summary>
        public static ListSourcePreparation Prepare(
            Row listSettings,
            string providerNameAndVersion,
            IDataSourceInitializerProvider dataSourceInitializerProvider,
            ILogger logger)
        {
            // The decision rests on which initializer the provider maps to. Any provider not
            // mapped to DuckDbInitializer gets null and is created without a preparation.
            if (ProviderInitializerMapper.GetInitializerForProvider(providerNameAndVersion) != typeof(DuckDbInitializer))
            {
                return null;
            }

            // Both spellings count as the name, so a DataSourceName key is dropped as well as
            // Name.
            SynonymSet nameSynonyms = new(Synonyms.Name, Synonyms.DataSourceName);
            SynonymSet providerSynonyms = new(Synonyms.Provider);

            // The list's settings with its own name and provider replaced.
            Row preparationSettings = new(listSettings.Context);

            // All other settings, such as the connection string, are copied unchanged.
            foreach (KeyValuePair<string, object?> pair in listSettings)
            {
                if (!nameSynonyms.Contains(pair.Key) && !providerSynonyms.Contains(pair.Key))
                {
                    preparationSettings[pair.Key] = pair.Value;
                }
            }

            // Every list's database gets the same name. Each preparation has its own
            // ConnectionManager, so lists do not collide.
            preparationSettings["Name"] = SourceName;
            preparationSettings["Provider"] = providerNameAndVersion;

            // A fresh list ID each time, so no two preparations share one.
            DataSourceDefinition definition = new(preparationSettings, Guid.NewGuid());

            ConnectionManager connectionManager = new(logger);
            DataSourceInitializer initializer = new(dataSourceInitializerProvider);

            ListSourcePreparation preparation = new(connectionManager, logger);

            try
            {
                initializer.InitializeProviders(connectionManager, [definition]);
            }
            catch
            {
                // Release whatever the failed initialization created before the error reaches the caller.
                preparation.Dispose();
                // A bare throw keeps the original stack trace.
                throw;
            }

            return preparation;
        }

        /// <summary>
        /// Destroys the provider reading the list, then releases the database. Called from the loaders' finally blocks.
        /// </summary>
        public static void Release(Provider provider, ListSourcePreparation preparation, ILogger logger)
        {
            try
            {
                // Failures are logged rather than thrown, so the database is still disposed.
                // Throwing here from the loaders' finally block would also replace the exception
                // already on its way out.
                provider?.Destroy();
            }
            catch (Exception exception)
            {
                logger.Warning(exception, "Failed to destroy the provider after reading a list.");
            }

            // Both arguments can be null: Prepare returns null for non-DuckDB lists, and a failing
            // Prepare leaves preparation unset.
            preparation?.Dispose();
        }


        // IDisposable
        /// <summary>
        /// Disposes the list's DuckDB connection.
        /// </summary>
        public void Dispose()
        {
            // Errors are only logged, because Dispose runs from finally blocks, where a throw
            // would hide the loader's own exception.
            try
            {
                (ConnectionManager.GetPerThreadAndDataSourceConnection(SourceName, ConnectionSlot.FirstQuery) as IDisposable)?.Dispose();
            }
            catch (Exception exception)
            {
                logger.Warning(exception, "Failed to dispose the connection prepared for reading a list.");
            }
        }
    }
}
