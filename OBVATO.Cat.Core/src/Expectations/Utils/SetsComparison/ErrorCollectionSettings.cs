/*
 * Carries the headers, limits, column count and key layout that an ErrorCollection needs to
 * describe its differences.
 */
namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
public record ErrorCollectionSettings(string[] HeadersFirst, string[] HeadersSecond, int MaximumErrorsLogged, short MaximumSampleColumnLength, int ColumnCount, string Key, KeyColumnsLocation KeyColumnsLocation)
{
    /// <summary>
    /// Each positional parameter is declared again as an init property set from that parameter, so
    /// construction and with-expressions behave as they do for a plain positional record.
    /// </summary>
    public KeyColumnsLocation KeyColumnsLocation { get; init; } = KeyColumnsLocation;
    public string Key { get; init; } = Key;
    public int ColumnCount { get; init; } = ColumnCount;
    public short MaximumSampleColumnLength { get; init; } = MaximumSampleColumnLength;
    public int MaximumErrorsLogged { get; init; } = MaximumErrorsLogged;
    public string[] HeadersSecond { get; init; } = HeadersSecond;
    public string[] HeadersFirst { get; init; } = HeadersFirst;
}
