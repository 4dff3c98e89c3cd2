/*
 * Compares the result sets of two providers. It first checks schema compatibility and returns a
 * failed result with the schema message when the schemas differ. Otherwise it picks a strategy.
 * When a key column name is given, a key comparator is used, and it walks both sets in key order.
 * Without one, a buffer comparator searches buffered rows for equal rows. The locator and key
 * comparator are injected and passed on to the key strategy. Each call builds a new strategy
 * object, so per-comparison state is never shared between calls.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;
using Serilog;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils;

public class SetsComparator
{
    private readonly SetsSchemaComparator _schemaComparator;
    private readonly ILogger _logger;
    private readonly IKeyColumnsLocator  _keyColumnsLocator;
    private readonly IKeyComparator      _keyComparator;

    public SetsComparator(SetsSchemaComparator setsSchemaComparator, ILogger logger, IKeyColumnsLocator keyColumnsLocator, IKeyComparator keyComparator)
    {
        _schemaComparator = setsSchemaComparator;
        _logger = logger;
        _keyColumnsLocator = keyColumnsLocator;
        _keyComparator = keyComparator;
    }
    
    public SetsComparisonResult CompareSets(Provider firstProvider, 
        Provider secondProvider, 
        ValueComparatorSettings valueComparatorSettings,
        int maximumErrorsLogged, 
        short maximumSampleColumnLength,
        string? keyColumnName = null)
    {
        var schemaComparison = _schemaComparator.CompareSets(firstProvider, secondProvider);
        // Data rows are not compared when the schemas are incompatible, so the result carries only
        // the schema message.
        if (!schemaComparison.SchemasCompatible)
        {
            return new SetsComparisonResult(false, null, null, schemaComparison.Message);
        }

        // Only null selects the buffer path; an empty string still goes through key comparison.
        if (keyColumnName != null)
        {
            _logger.Debug("Key was provided ({key}), going to compare using key.", keyColumnName);
            var keyComparator = new SetsMatchKeyComparator(firstProvider, 
                secondProvider, 
                valueComparatorSettings,
                maximumErrorsLogged, 
                maximumSampleColumnLength, 
                _keyColumnsLocator,
                _keyComparator,
                keyColumnName);
            
            return keyComparator.CompareSets();
        }
        else
        {
            _logger.Debug("Key was not provided, going to compare using buffer.");
            var bufferComparator = new SetsMatchBufferComparator(firstProvider, 
                secondProvider, 
                valueComparatorSettings,
                maximumErrorsLogged, 
                maximumSampleColumnLength);
        
            return bufferComparator.CompareSets();
        }
    }
}
