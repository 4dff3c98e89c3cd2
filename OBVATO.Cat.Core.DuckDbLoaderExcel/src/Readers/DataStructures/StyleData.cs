/*
 * Records a column position, a cell's type letter and its style index.
 * RowReader.ReadRowWithFormats creates one for each styled non-empty cell, with a count of 1.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Readers.DataStructures;

public class StyleData
{
  public StyleData(short ordinalPosition, char? dataType, uint? styleIndex, int count)
  {
    OrdinalPosition = ordinalPosition;
    DataType = dataType;
    StyleIndex = styleIndex;
    CountOfItems = count;
  }

  public short OrdinalPosition { get; set; }
  public char? DataType { get; set; }
  public uint? StyleIndex { get; set; }
  public int CountOfItems { get; set; }
}
