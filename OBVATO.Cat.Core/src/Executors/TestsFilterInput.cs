/*
 * Filter criteria read by TestsFilter; a null or empty criterion applies no restriction.
 */
namespace OBVATO.Cat.Core.Executors;

public record TestsFilterInput(
	IEnumerable<Guid>? FilterTestDefinitionIDs = null,
	string? TestNameFilter = null,
	IEnumerable<string>? IncludeTags = null,
	IEnumerable<string>? ExcludeTags = null,
	bool Raw = false
	)
{
}
