/*
 * Expands each input phrase into spelling variants and answers case-insensitive membership checks
 * against all of them.
 */
namespace OBVATO.Cat.Core.Utils.Synonyms;

/// <summary>
/// Just an array of synonyms. A wrapper class to allow easy and centralized
/// adding of common permutations of synonyms.
/// </summary>
public class SynonymSet
{
	public string[] Input { get; init; }
	private List<string> allForms = [];

	public SynonymSet(params string[] synonyms)
	{
		Input = synonyms;
		process();
	}

	public string[] AllForms
	{
		get
		{
			return allForms.ToArray();
		}
	}
	public string[] AllFormsLower
	{
		get
		{
			return allForms.Select(f => f.ToLower()).ToArray();
		}
	}

	public string AllFormsAsString
	{
		get
		{
			return string.Join(", ", allForms.Select(f => "'" + f + "'"));
		}
	}

	/// <summary>
	/// Only the keyword is trimmed, because the stored forms were already trimmed in process.
	/// </summary>
	public bool Contains(string keywordToCheck)
	{
		return allForms.Contains(keywordToCheck.Trim(),
					StringComparer.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// For each trimmed item it adds the item, an underscore form and a no-space form, and it skips
	/// a variant only if that variant is already present. For example, "sales order" gives "sales
	/// order", "sales_order" and "salesorder", while a single word adds just itself.
	/// </summary>
	private void process()
	{
		foreach (string item in Input)
		{
			string form = item.Trim();
			allForms.Add(form);

			string formWithUnderscore = form.Replace(' ', '_');

			if (!allForms.Contains(formWithUnderscore))
			{
				allForms.Add(formWithUnderscore);
			}

			string formWithoutSpaces = form.Replace(" ", "");

			if (!allForms.Contains(formWithoutSpaces))
			{
				allForms.Add(formWithoutSpaces);
			}
		}
	}
}
