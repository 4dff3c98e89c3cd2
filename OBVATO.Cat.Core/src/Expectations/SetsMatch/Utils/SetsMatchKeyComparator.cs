/*
 * Compares two sets as a sorted merge on a key. The key columns are located in both headers, and
 * both providers are advanced together. When the current keys are equal, the column values are
 * compared. When they differ, the row with the lower key is reported as missing from the other
 * set, and only that side advances. Both sets are assumed to be sorted ascending with unique keys.
 * ReadNextRow checks each new row against the previous row on the same side and records a one-time
 * warning for a decreasing or duplicate key, but keeps going. The instance holds per-run state, so
 * each comparison uses a new instance.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils;

public class SetsMatchKeyComparator
{
    private readonly Provider _firstProvider;
    private readonly Provider _secondProvider;
    private readonly ValueComparatorSettings _settings;
    private readonly int _maximumErrorsLogged;
    private readonly short _maximumSampleColumnLength;
    private readonly IKeyColumnsLocator _keyColumnsLocator;
    private readonly IKeyComparator _keyComparator;
    private readonly string _key;

    /// <summary>
    /// A limit of 0 is treated as 1, so the loop always collects at least one difference before
    /// stopping.
    /// </summary>
    private int MaximumErrorsLoggedAdjusted => _maximumErrorsLogged == 0 ? 1 : _maximumErrorsLogged;
    
    public SetsMatchKeyComparator(Provider firstProvider, Provider secondProvider, ValueComparatorSettings settings,
        int maximumErrorsLogged, short maximumSampleColumnLength, IKeyColumnsLocator keyColumnsLocator,
        IKeyComparator keyComparator, string key)
    {
        _firstProvider = firstProvider;
        _secondProvider = secondProvider;
        _settings = settings;
        _maximumErrorsLogged = maximumErrorsLogged;
        _maximumSampleColumnLength = maximumSampleColumnLength;
        _keyColumnsLocator = keyColumnsLocator;
        _keyComparator = keyComparator;
        _key = key;
    }
    
    /// <summary>
    /// Both fields are set in CompareSets before the first read, because ReadNextRow uses them for
    /// its order checks.
    /// </summary>
    private KeyColumnsLocation keyColumnsLocation;
    private ErrorCollection errors;

    public SetsComparisonResult CompareSets()
    {
        ArgumentNullException.ThrowIfNull(_key, "key");
        
        var firstProviderHeader = _firstProvider.Columns.Select(c => c.ColumnName).ToArray();
        var secondProviderHeader = _secondProvider.Columns.Select(c => c.ColumnName).ToArray();

        var firstColumnNames = _firstProvider.Columns.Select(c => c.ColumnName).ToArray();
        var secondColumnNames = _secondProvider.Columns.Select(c => c.ColumnName).ToArray();
        // Finds the key column positions in each header. Key comparisons and extracted key values
        // below use KeyPositions from this result.
        keyColumnsLocation = _keyColumnsLocator.Locate(firstColumnNames, secondColumnNames, _key);

        errors = new ErrorCollection(new ErrorCollectionSettings(firstProviderHeader, 
            secondProviderHeader, 
            _maximumErrorsLogged,
            _maximumSampleColumnLength,
            firstProviderHeader.Length,
            _key,
            keyColumnsLocation));
        
        // Loads the first row of each set before the loop. These reads also seed the previous-row
        // tracking used for the order warnings.
        ReadFirst();
        ReadSecond();
        
        while (true)
        {
            // The limit is checked at the top of each pass, so a full collection ends the scan
            // without marking it complete.
            if (errors.Count >= MaximumErrorsLoggedAdjusted)
            {
                break;
            }
            
            if (_firstProvider.IsOutOfRows && _secondProvider.IsOutOfRows)
            {
                errors.SetScanAsCompleted(false);
                break;
            }

            // Once the first set ends, each remaining second-set row is reported as missing from
            // the first until the limit is hit or the second set ends too.
            if (_firstProvider.IsOutOfRows)
            {
                while (errors.Count < MaximumErrorsLoggedAdjusted)
                {
                    if (!_secondProvider.IsOutOfRows)
                    {
                        var missingInFirstKeyValues = GetKeyValues(_secondProvider, keyColumnsLocation);                                            
                        errors.Add(DifferenceType.MissingInFirst, _secondProvider.CurrentData!, missingInFirstKeyValues);
                        ReadSecond();
                    }
                    else
                    {
                        errors.SetScanAsCompleted(false);
                        break;
                    }
                }

                break;
            }

            // This branch mirrors the one above: leftover first-set rows are reported as missing
            // from the second.
            if (_secondProvider.IsOutOfRows)
            {
                while (errors.Count < MaximumErrorsLoggedAdjusted)
                {
                    if (!_firstProvider.IsOutOfRows)
                    {
                        var missingInSecondKeyValues = GetKeyValues(_firstProvider, keyColumnsLocation);                                            
                        errors.Add(DifferenceType.MissingInSecond, _firstProvider.CurrentData!, missingInSecondKeyValues);
                        ReadFirst();
                    }
                    else
                    {
                        errors.SetScanAsCompleted(false);
                        break;
                    }
                }
                
                break;
            }
            
            // Because both sets are sorted, the lower key has no partner on the other side. For
            // example, if the first key is 5 and the second is 3, the second row is missing from
            // the first and only the second side advances.
            var keyComparisonResult = _keyComparator.Compare(_firstProvider.CurrentData, _secondProvider.CurrentData, keyColumnsLocation.KeyPositions);

            // Rows with equal keys are compared column by column. A difference is recorded only
            // when at least one column differs, and both sides advance either way.
            if (keyComparisonResult == KeyComparisonResult.BothHaveSameKey)
            {
                var indexesOfNonMatching = RowsComparator.GetIndexesOfNonMatchingColumns(_firstProvider.CurrentData, _secondProvider.CurrentData, _settings);
                if (indexesOfNonMatching.Length > 0)
                {
                    var keyValues = GetKeyValues(_firstProvider, keyColumnsLocation);

                    errors.Add(_firstProvider.CurrentData, _secondProvider.CurrentData, keyValues, indexesOfNonMatching);
                }
                
                ReadFirst();
                ReadSecond();
            }
            else if (keyComparisonResult == KeyComparisonResult.FirstHasHigherKey)
            {
                var missingInFirstKeyValues = GetKeyValues(_secondProvider, keyColumnsLocation);
                                                                
                errors.Add(DifferenceType.MissingInFirst, _secondProvider.CurrentData!, missingInFirstKeyValues);
                ReadSecond();
            }             
            else if (keyComparisonResult == KeyComparisonResult.SecondHasHigherKey)
            {
                var missingInSecondKeyValues = GetKeyValues(_firstProvider, keyColumnsLocation);
                                                
                errors.Add(DifferenceType.MissingInSecond, _firstProvider.CurrentData!, missingInSecondKeyValues);
                ReadFirst();
            }
        }

        // The result passes only when no difference was recorded. The key location is returned
        // with the errors for reporting.
        return new SetsComparisonResult(!errors.Any(), errors, keyColumnsLocation, null);
    }
    
    /// <summary>
    /// The last row read on each side is kept so every new row can be checked for key order.
    /// </summary>
    private object[]? firstProviderPreviousRow;
    private object[]? secondProviderPreviousRow;

    private void ReadFirst()
    {
        ReadNextRow(_firstProvider, ref firstProviderPreviousRow, "first");
    }

    private void ReadSecond()
    {
        ReadNextRow(_secondProvider, ref secondProviderPreviousRow, "second");
    }

    /// <summary>
    /// Reads one row and compares its key with the previous row's key on the same side. A previous
    /// key higher than the new one means the data is not sorted, and an equal key means a
    /// duplicate. Each warning is set only once per comparison, and neither one stops the scan.
    /// </summary>
    private void ReadNextRow(Provider provider, ref object[]? previousRow, string setName)
    {
        provider.Read();
        
        if (previousRow != null && !provider.IsOutOfRows)
        {
            var previousRowComparison = _keyComparator.Compare(previousRow, provider.CurrentData!, keyColumnsLocation.KeyPositions);

            string newWarning = "";

            if (previousRowComparison == KeyComparisonResult.FirstHasHigherKey && errors.KeyDecreasingWarning == null)
            {
                newWarning = "IMPORTANT WARNING!!! When key is provided, CAT expects the data to be SORTED. Consult the documentation.\nFound decreasing key in the " + setName + " set.";
                if (MaximumErrorsLoggedAdjusted != 0)
                {
                    newWarning += "\nKey: " +  GetKeyStringRepresentation(previousRow, keyColumnsLocation!.KeyPositions) + " => " + GetKeyStringRepresentation(provider.CurrentData!,  keyColumnsLocation.KeyPositions);;
                }
                        
                errors.SetDecreasingKeyWarning(newWarning);
            }
            else if (previousRowComparison == KeyComparisonResult.BothHaveSameKey && errors.KeyDuplicityWarning == null)
            {
                newWarning = "IMPORTANT WARNING!!! When key is provided, CAT expects the data to be UNIQUE. Consult the documentation.\nFound duplicity in the key in the " + setName +" set. ";
                if (MaximumErrorsLoggedAdjusted != 0)
                {
                    newWarning += "\nKey: " +  GetKeyStringRepresentation(previousRow, keyColumnsLocation!.KeyPositions);;
                }
                
                errors.SetDuplicityInKeyWarning(newWarning);
            }
        }
        
        // The previous row is updated after every read, so the next check compares adjacent rows.
        previousRow = provider.CurrentData;
    }

    /// <summary>
    /// Joins the values at the key positions with "-", with nulls written as empty text. For
    /// example, values ["A", null, 7] at positions [0, 2] give "A-7".
    /// </summary>
    private static string GetKeyStringRepresentation(object[] values, int[] keyColumnsLocation)
    {
        var items = new string[keyColumnsLocation.Length];
        for (int i = 0; i < keyColumnsLocation.Length; i++)
        {
            var index = keyColumnsLocation[i];
            items[i] = values[index]?.ToString() ?? string.Empty;
        }

        return string.Join("-", items);
    }

    /// <summary>
    /// Returns the current row's values in key-position order for use in error entries.
    /// </summary>
    private static object[] GetKeyValues(Provider provider, KeyColumnsLocation keyColumnsLocation)
    {
        return keyColumnsLocation.KeyPositions
            .Select(pos => provider.CurrentData![pos])            
            .ToArray();
    }
}
