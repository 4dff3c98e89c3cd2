/*
 * Locates the key columns in two column-name arrays from a key specification string.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public interface IKeyColumnsLocator
{
    KeyColumnsLocation Locate(string[] firstColumnNames, string[] secondColumnNames, string keySpecification);
}
