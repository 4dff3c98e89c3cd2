using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Providers.Yaml.v1
{
    public class YamlProviderSettingsParser : ProviderSettingsParser
    {
        public YamlProviderSettingsParser(Row settings, string context) : base(settings, context)
        {
        }

        /// <summary>
        /// The file comes from the connection string (or File Path) and the query is the path of
        /// the list in the file, such as "/Data Sources"; depth and field name style are optional.
        /// </summary>
        protected override ProviderSettings parse()
        {
            return new YamlProviderSettings
            {
                FilePath = Settings.GetRequiredValue<string>(CatSynonym.File, true),
                Query = Settings.GetRequiredValue<string>(CatSynonym.Query, true),
                Depth = Settings.GetOptionalValue<int?>(new SynonymSet("Depth"), 1, true),
                FieldNameStyle = Settings.GetOptionalValue<FieldNameStyle?>(new SynonymSet("Field Name Style"), Yaml.v1.FieldNameStyle.CurrentKeyOnly, true)
            };
        }
    }
}
