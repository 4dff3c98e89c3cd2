/*
 * Lazily maps each item to its ToString text, and null items become empty strings.
 */
namespace OBVATO.Cat.Core.Utils.Extensions;

public static class IEnumerableExtensions
{
	public static IEnumerable<string> Stringify<T>(this IEnumerable<T> input)
	{
		foreach (var toReturn in input.Select(i => i?.ToString() ?? ""))
		{
			yield return toReturn;
		}
	}
}
