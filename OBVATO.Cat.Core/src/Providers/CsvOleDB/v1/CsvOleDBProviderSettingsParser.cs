using OBVATO.Cat.Core.Providers.Sql;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.Synonyms;
using System.Linq;


namespace OBVATO.Cat.Core.Providers.CsvOleDB.v1
{
	public class CsvOleDBProviderSettingsParser : ProviderSettingsParser
	{
		public CsvOleDBProviderSettingsParser(Row settings, string context) : base(settings, context)
		{ }

		protected override ProviderSettings parse()
		{
			var settings = new CsvOleDBProviderSettings();            

            // Directory may carry extended properties after '|'. For "data|Text;HDR=NO;" the
            // folder is "data".
            var directory = Settings.GetOptionalValue<string>(CatSynonym.Directory, defaultValue: null, resolve: true) ?? "."; ;

			// get the first part of Directory if it contains '|'
			if (directory.Contains('|'))
				settings.Directory = directory.Split('|')[0];
			else
                settings.Directory = directory;

            settings.Query = Settings.GetRequiredValue<string>(CatSynonym.Query, resolve: true);

			var extendedPropertiesAlias = new SynonymSet("Extended Properties");
			var extendedProperties = Settings.GetOptionalValue<string>(extendedPropertiesAlias, defaultValue: null, resolve: true);
			settings.ExtendedProperties = extendedProperties;

			if (string.IsNullOrWhiteSpace(extendedProperties))
			{
				// An explicit Extended Properties value wins. Otherwise the part of Directory after
				// the last '|' is used, or text with a header row by default.
				if (directory.Contains('|'))
					settings.ExtendedProperties = directory.Split('|').Last();
				else
					settings.ExtendedProperties = "Text;HDR=YES;FMT=Delimited;";
            }


            settings.TimeoutInSeconds = Settings.GetOptionalValue(CatSynonym.Timeout, defaultValue: 0, resolve: true);

            return settings;
		}
	}
}
