/*
 * Excel OLE DB settings: the file path (default "."), optional extended properties and a timeout.
 */
using OBVATO.Cat.Core.Utils.Synonyms;
using OBVATO.Cat.Core.Utils;

namespace OBVATO.Cat.Core.Providers.ExcelOleDB.v1
{
    public class ExcelOleDBProviderSettings : ProviderSettings
    {
        public string FilePath { get; set; } = ".";
        public string? ExtendedProperties { get; set; }
        public int TimeoutInSeconds { get; set; }
    }
}
