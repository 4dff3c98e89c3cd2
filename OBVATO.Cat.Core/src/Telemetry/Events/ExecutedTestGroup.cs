namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// The tests of one run that share a shape (see <see cref="TestGroupKey"/>): how many the project
/// defines, how many ran, their outcomes, rows read, differences and a duration histogram whose
/// buckets are bounded by the run's DurationHistogramEdgesMs.
/// </summary>
public record ExecutedTestGroup(int ListOrder,
                                int? TemplateOrder,
                                string Expectation,
                                string FirstProvider,
                                int? FirstProviderVersion,
                                string SecondProvider,
                                int? SecondProviderVersion,
                                bool SortData,
                                string ErrorLoggingMode,
                                int Defined,
                                int Executed,
                                int Passed,
                                int Failed,
                                int Error,
                                int Inconclusive,
                                int Skipped,
                                int Other,
                                long FirstRowsRead,
                                long SecondRowsRead,
                                long NumberOfErrors,
                                long LoggedMissingInFirst,
                                long LoggedMissingInSecond,
                                long LoggedDifferentValues,
                                long LoggedUnclassified,
                                int ScanComplete,
                                int ScanIncomplete,
                                int ScanSubsetOnly,
                                long TotalDurationMs,
                                long MaxDurationMs,
                                int[] DurationHistogram);
