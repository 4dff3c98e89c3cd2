/*
 * Narrows a set of test definitions by the criteria last passed to SetInputs. It applies the ID,
 * name, include-tag and exclude-tag filters in that order on one list, so a test must pass every
 * criterion that is set. With no criteria, the input sequence is returned as is.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Executors;

public class TestsFilter(TagsConsolidator tagsConsolidator, ILogger logger)
{
	/// <summary>
	/// Parsed as Inputs == null || (all four criteria empty); a whitespace-only name filter counts
	/// as empty.
	/// </summary>
	public bool NoFilters => Inputs == null || Inputs?.FilterTestDefinitionIDs?.Any() != true && string.IsNullOrWhiteSpace(Inputs?.TestNameFilter) && Inputs?.IncludeTags?.Any() != true && Inputs?.ExcludeTags?.Any() != true;

    public TestsFilterInput? Inputs { get; private set; } = null;

    public void SetInputs(TestsFilterInput? testsFilterInput)
	{
		Inputs = testsFilterInput;
	}

    public IEnumerable<TestDefinition> FilterTestDefinitions(IEnumerable<TestDefinition> testDefinitions)
	{
		if (NoFilters)
        {
            logger.Debug("There is no filter provided for tests. Going to run all.");
			return testDefinitions;

		}

		if (Inputs == null)
		{
			throw CatException.Safe("Filter inputs are null, this is not expected.");
		}

		List<TestDefinition> testDefinitionsList = [];
		testDefinitionsList.AddRange(testDefinitions);

		logger.Debug("There are filters defined. Going to evaluate them and filter tests. Total tests before filtering: " + testDefinitionsList.Count);

		if (Inputs.FilterTestDefinitionIDs?.Any() == true)
		{
			testDefinitionsList.RemoveAll(f => !Inputs.FilterTestDefinitionIDs.Contains(f.TestDefinitionID));
			logger.Debug("Filtering tests from execution because of IDs filter. Current number of tests: " + testDefinitionsList.Count);
		}

		if (!string.IsNullOrWhiteSpace(Inputs.TestNameFilter))
		{
			var matches = TestNamePattern.Compile(Inputs.TestNameFilter, Inputs.Raw);
			testDefinitionsList.RemoveAll(f => !matches(f));
			logger.Debug("Filtering tests from execution because of name filter. Current number of tests: " + testDefinitionsList.Count);
		}

		// Raw mode reads tags from the single TagsRaw string instead of the Tags collection, and
		// both are consolidated through the same TagsConsolidator.
		Func<TestDefinition, IEnumerable<string>> tagsOf = Inputs.Raw
			? td => tagsConsolidator.GetTags([td.TagsRaw!])
			: td => tagsConsolidator.GetTags(td.Tags!);

		// Include tags act as OR and compare lowercased. With include [Smoke, Fast], a test tagged
		// smoke and fast is kept once, because the per-tag matches are merged and Distinct drops
		// the repeat. The result is grouped by include tag, not kept in input order.
		IEnumerable<string> includeTags = tagsConsolidator.GetTags(Inputs.IncludeTags).Select(t => t.ToLower());
		if (includeTags.Any())
		{
			List<TestDefinition> newTestList = [];
			foreach (var tag in includeTags)
			{
				newTestList.AddRange(testDefinitionsList.Where(td => tagsOf(td).Select(t => t.ToLower()).Contains(tag)).ToArray());
			}
			testDefinitionsList.Clear();
			testDefinitionsList.AddRange(newTestList.Distinct());
			logger.Debug("Filtering tests from execution because of tags filter. Current number of tests: " + testDefinitionsList.Count);
		}

		IEnumerable<string> excludeTags = tagsConsolidator.GetTags(Inputs.ExcludeTags).Select(t => t.ToLower());
		if (excludeTags.Any())
		{
			foreach (var tag in excludeTags)
			{
				// Exclusion runs after inclusion, so a test carrying both an included and an
				// excluded tag is dropped.
				testDefinitionsList.RemoveAll(td => tagsOf(td).Select(t => t.ToLower()).Contains(tag));
			}
			logger.Debug("Filtering tests from execution because of tags filter. Current number of tests: " + testDefinitionsList.Count);
		}

		return testDefinitionsList;
	}
}
