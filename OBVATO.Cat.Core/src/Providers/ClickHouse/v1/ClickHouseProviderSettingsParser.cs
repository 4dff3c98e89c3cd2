/*
 * Builds ClickHouseProviderSettings from one settings row. The query and connection string are
 * required, resolved values, and the timeout is optional, falling back to 0 when absent.
 */
using OBVATO.Cat.Core.Providers.Sql;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.Synonyms;


namespace OBVATO.Cat.Core.Providers.ClickHouse.v1
{
	public class ClickHouseProviderSettingsParser : ProviderSettingsParser
	{
		public ClickHouseProviderSettingsParser(Row settings, string context) : base(settings, context)
		{ }

		protected override ProviderSettings parse()
		{
			var settings = new ClickHouseProviderSettings();

			settings.Query = Settings.GetRequiredValue<string>(CatSynonym.Query, resolve: true);

			settings.ConnectionString = Settings.GetRequiredValue<string>(CatSynonym.ConnectionString, resolve: true);

			// GetOptionalValue infers int from the default 0, so the timeout cell is read as an
			// integer.
			settings.TimeoutInSeconds = Settings.GetOptionalValue(CatSynonym.Timeout, defaultValue: 0, resolve: true);
            
			return settings;
		}
	}
}
