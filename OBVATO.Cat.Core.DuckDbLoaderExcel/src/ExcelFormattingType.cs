/*
 * Lists the categories a cell's format can fall into. Each member's numeric value follows
 * declaration order, starting at zero.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel;

public enum ExcelFormattingType
{
    General,        // 0
    Number,         // 1
    Currency,       // 2
    Accounting,     // 3
    Date,           // 4
    Time,           // 5
    Percentage,     // 6
    Fraction,       // 7
    Scientific,     // 8
    Text,           // 9
    Custom,          // 10
    DateTime // 11
    }
