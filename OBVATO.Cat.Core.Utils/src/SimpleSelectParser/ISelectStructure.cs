namespace OBVATO.Cat.Core.Utils.SimpleSelectParser;

/// <summary>
/// The parsed result of a Select statement.
/// </summary>
public interface ISelectStructure
{
	/// <summary>
	/// This holds the original input, before trimming and comment removal.
	/// </summary>
	string? SQL { get; }
	string[] Select { get; }
	string From { get; }
	Dictionary<string, string> Where { get; }
}
