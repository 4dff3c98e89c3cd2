/*
 * Event carrying the list of style entries read for the columns' formats.
 */
using OBVATO.Cat.Core.DuckDbLoaderExcel.Readers.DataStructures;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public class ColumnFormatsRead(List<StyleData> styleData)
{
    public List<StyleData> StyleData { get; set; } = styleData;
}
