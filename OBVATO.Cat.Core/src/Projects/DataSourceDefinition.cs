/*
 * Wraps one settings Row that describes a data source, records which list it came from and gives
 * it a new identifier, then reads its name, provider and connection string from that row on every
 * property access.
 */
using System;

using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Utils.Synonyms;
using OBVATO.Cat.Core.Projects.Lists;


namespace OBVATO.Cat.Core.Projects
{
    public class DataSourceDefinition : IProjectListItem
    {
        public Guid DataSourceListID { get; set; }
        public Guid DataSourceID { get; }


        /// <summary>
        /// DataSourceID is a new Guid per construction, so two definitions built from the same row
        /// still get different identifiers.
        /// </summary>
        public DataSourceDefinition(Row settings, Guid dataSourceListID)
        {
            DataSourceListID = dataSourceListID;
            this.DataSourceID = Guid.NewGuid();
            this.Settings = settings;
        }

  

        public string Name => Settings.GetRequiredValue<string>(new SynonymSet("Name", "Data Source Name"), resolve: true);
        /// <summary>
        /// Each Raw variant reads the same labels with resolve: false and a null default, so it
        /// returns null when the cell is absent. Name and ProviderTypeAndVersion go through
        /// GetRequiredValue instead.
        /// </summary>
        public string NameRaw => Settings.GetOptionalValue<string>(new SynonymSet("Name", "Data Source Name"), defaultValue: null, resolve: false);
        public string ProviderTypeAndVersion => Settings.GetRequiredValue<string>(new SynonymSet("Provider"), resolve: true);
        public string ProviderTypeAndVersionRaw => Settings.GetOptionalValue<string>(new SynonymSet("Provider"), defaultValue: null, resolve: false);
        public string ConnectionString => Settings.GetOptionalValue<string>(CatSynonym.ConnectionString, defaultValue: null, resolve: true);
        public string ConnectionStringRaw => Settings.GetOptionalValue<string>(CatSynonym.ConnectionString, defaultValue: null, resolve: false);



        public Row Settings { get; }
    }
}
