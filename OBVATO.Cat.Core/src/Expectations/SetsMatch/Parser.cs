/*
 * Parses a sets-match expectation row into SetComparisonSettings entirely through the inherited
 * SetsComparisonSettingsParser, with no rules of its own.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.SetsMatch;

public class Parser : SetsComparisonSettingsParser
{
    public Parser(Row settings, IEnumerable<Projects.DataSourceDefinition> dataSources, ILogger logger)
        : base(settings, dataSources, logger)
    { }
}
