/*
 * Holds one column's name in three forms and its position. It also holds a database type that
 * defaults to Varchar and a list of recorded types.
 */
using DuckDB.NET.Native;
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.DataStructures;

public class ColumnInfo
{
  public string NameOriginal { get; set; } = string.Empty;
  public string NameNormalized { get; set; } = string.Empty;
  public string NameDatabase { get; set; } = string.Empty;
  public DuckDBType? DatabaseType { get; set; } = DuckDBType.Varchar;
  public short OrdinalPosition { get; set; }
  public List<DuckDBType> TypesHistory = new List<DuckDBType>(); 

}
