/*
 * Turns one run's defined tests and results into per-group figures and a ranked list of distinct
 * exception chains. BuildExecutedGroups counts definitions and collects results under the
 * TestGroupKey that the key function gives them, then BuildGroup adds up each group.
 * BuildDistinctExceptions fingerprints each result's recorded chain and ranks chains by frequency.
 * The two methods are independent of each other and share only the serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OBVATO.Cat.Core.Expectations;

namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// Folds one run's results into the figures of <see cref="RunTestsEvent"/>.
/// </summary>
internal static class RunTestsAggregator
{
    /// <summary>
    /// At most this many distinct exceptions are listed, the most frequent first.
    /// </summary>
    public const int MaximumDistinctExceptionsListed = 20;

    private static readonly JsonSerializerOptions FingerprintOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One group per key among the defined tests and the results. A result whose test the key
    /// function does not know (for example a test defined after the snapshot) is grouped by the
    /// expectation it reports, with unrecognized providers. Groups come ordered by list, template
    /// and expectation.
    /// </summary>
    public static List<ExecutedTestGroup> BuildExecutedGroups(IEnumerable<TestTelemetry> tests,
        IEnumerable<ITestOutput> results, Func<Guid, TestGroupKey?> keyFn, long[] histogramEdges)
    {
        Dictionary<TestGroupKey, int> defined = new();
        foreach (TestTelemetry test in tests)
        {
            // A test the key function does not know is not counted as defined in any group.
            if (keyFn(test.TestID) is not { } key) continue;
            defined[key] = defined.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        Dictionary<TestGroupKey, List<ITestOutput>> executed = new();
        foreach (ITestOutput result in results)
        {
            // The ID comes from the result's definition GUID or else from its definition; a result
            // with neither, or with an ID the key function does not know, falls to UnknownKey.
            Guid? testID = result.TestDefinitionGuid ?? result.TestDefinition?.TestDefinitionID;
            TestGroupKey key = (testID is { } id ? keyFn(id) : null) ?? UnknownKey(result);
            if (!executed.TryGetValue(key, out var list)) executed[key] = list = new();
            list.Add(result);
        }

        // Union lists each key once, so a group that was defined but not run has Executed 0, and a
        // group that ran but was not defined has Defined 0. Unknown list order -1 sorts first, and
        // a null template order sorts as -1, before template 0.
        return defined.Keys.Union(executed.Keys)
            .OrderBy(k => k.ListOrder)
            .ThenBy(k => k.TemplateOrder ?? -1)
            .ThenBy(k => k.Expectation, StringComparer.Ordinal)
            .ThenBy(k => k.FirstProvider, StringComparer.Ordinal)
            .ThenBy(k => k.SecondProvider, StringComparer.Ordinal)
            .Select(k => BuildGroup(k,
                defined.TryGetValue(k, out int n) ? n : 0,
                executed.TryGetValue(k, out var list) ? list : new List<ITestOutput>(),
                histogramEdges))
            .ToList();
    }

    /// <summary>
    /// Results that carry the same recorded exception chain count as one distinct exception.
    /// Returns how many distinct chains the run had and the most frequent of them.
    /// </summary>
    public static (int distinctExceptionCount, List<DistinctException> distinctExceptions) BuildDistinctExceptions(
        IEnumerable<ITestOutput> results)
    {
        Dictionary<string, (List<ExceptionInfo> chain, int occurrences, HashSet<Guid> tests, int firstSeen)> seen = new();
        foreach (ITestOutput result in results)
        {
            // Results with a null or empty chain are skipped.
            if (result.Exceptions is not { Count: > 0 } chain) continue;
            // The hash is taken over the chain's JSON, so two chains match only when every entry's
            // type, message and stack trace match in the same order.
            string fingerprint = TelemetryEvent.HashValue(JsonSerializer.Serialize(chain, FingerprintOptions));
            // Distinct tests are counted by definition ID, and a result without one falls back to
            // its execution GUID, so it counts as a test of its own.
            Guid testID = result.TestDefinitionGuid ?? result.TestDefinition?.TestDefinitionID ?? result.ExecutionGuid;
            if (seen.TryGetValue(fingerprint, out var entry))
            {
                entry.tests.Add(testID);
                // The tuple is a value and must be written back; the HashSet is shared by
                // reference, so the Add above already holds.
                seen[fingerprint] = (entry.chain, entry.occurrences + 1, entry.tests, entry.firstSeen);
            }
            else
            {
                // firstSeen is the number of fingerprints seen so far (0 for the first), which
                // gives the first-seen order used to break ties.
                seen[fingerprint] = (chain, 1, new HashSet<Guid> { testID }, seen.Count);
            }
        }

        // Example: A seen 3 times, B 3 times and C 5 times, with A first seen before B, gives C,
        // A, B.
        List<DistinctException> listed = seen
            .OrderByDescending(e => e.Value.occurrences)
            .ThenBy(e => e.Value.firstSeen)
            .Take(MaximumDistinctExceptionsListed)
            .Select(e => new DistinctException(e.Key, e.Value.chain, e.Value.occurrences, e.Value.tests.Count))
            .ToList();
        // The count covers every distinct chain, even those cut off from the list.
        return (seen.Count, listed);
    }

    /// <summary>
    /// The reported expectation is kept unless blank; providers and the error logging mode become
    /// Unrecognized, and the list order is -1.
    /// </summary>
    private static TestGroupKey UnknownKey(ITestOutput result) => new(
        -1,
        null,
        string.IsNullOrWhiteSpace(result.Expectation) ? ProviderNameParsing.Unrecognized : result.Expectation,
        ProviderNameParsing.Unrecognized,
        null,
        ProviderNameParsing.Unrecognized,
        null,
        false,
        ProviderNameParsing.Unrecognized);

    private static ExecutedTestGroup BuildGroup(TestGroupKey key, int defined, List<ITestOutput> results, long[] edges)
    {
        // There is one more bucket than there are edges. Example with edges [100, 1000]: 50 ms
        // falls in bucket 0, 100 ms in bucket 1 and 5000 ms in bucket 2.
        int[] histogram = new int[edges.Length + 1];
        long totalMs = 0;
        long maxMs = 0;
        foreach (ITestOutput result in results)
        {
            // A result without a duration is left out of the total, the maximum and the histogram,
            // but still counts in Executed and the outcomes.
            if (result.Duration is not { } duration) continue;
            // The cast truncates, so 99.9 ms counts as 99.
            long ms = (long)duration.TotalMilliseconds;
            totalMs += ms;
            maxMs = Math.Max(maxMs, ms);
            // Bucket i holds durations below edges[i]; the last bucket the rest.
            int bucket = 0;
            while (bucket < edges.Length && ms >= edges[bucket]) bucket++;
            histogram[bucket]++;
        }

        int CountOf(TestResult r) => results.Count(x => x.TestResult == r);
        int passed = CountOf(TestResult.Passed);
        int failed = CountOf(TestResult.Failed);
        int error = CountOf(TestResult.Error);
        int inconclusive = CountOf(TestResult.Inconclusive);
        int skipped = CountOf(TestResult.Skipped);

        // Other is the results that have none of the five named outcomes; missing row and error
        // counts add as 0, and they are widened to long before summing.
        return new ExecutedTestGroup(
            key.ListOrder,
            key.TemplateOrder,
            key.Expectation,
            key.FirstProvider,
            key.FirstProviderVersion,
            key.SecondProvider,
            key.SecondProviderVersion,
            key.SortData,
            key.ErrorLoggingMode,
            defined,
            results.Count,
            passed,
            failed,
            error,
            inconclusive,
            skipped,
            results.Count - passed - failed - error - inconclusive - skipped,
            results.Sum(r => r.FirstRowsRead ?? 0),
            results.Sum(r => r.SecondRowsRead ?? 0),
            results.Sum(r => (long)(r.NumberOfErrors ?? 0)),
            results.Sum(r => (long)(r.LoggedMissingInFirst ?? 0)),
            results.Sum(r => (long)(r.LoggedMissingInSecond ?? 0)),
            results.Sum(r => (long)(r.LoggedDifferentValues ?? 0)),
            results.Sum(r => (long)(r.LoggedUnclassified ?? 0)),
            results.Count(r => r.Scan == ScanOutcome.Complete),
            results.Count(r => r.Scan == ScanOutcome.Incomplete),
            results.Count(r => r.Scan == ScanOutcome.SubsetOnly),
            totalMs,
            maxMs,
            histogram);
    }
}
