/*
 * Defines a value key combining list and template order, an expectation, two providers with
 * optional versions, a sort flag and an error logging mode.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// Record struct equality and hashing cover all nine members; strings compare case-sensitively, and
/// a null order or version matches only another null.
/// </summary>
internal readonly record struct TestGroupKey(int   ListOrder,
                             int?  TemplateOrder,
                             string Expectation,
                             string FirstProvider,
                             int?  FirstProviderVersion,
                             string SecondProvider,
                             int?  SecondProviderVersion,
                             bool SortData,
                             string ErrorLoggingMode);
