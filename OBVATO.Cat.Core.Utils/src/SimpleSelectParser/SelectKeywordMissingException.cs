namespace OBVATO.Cat.Core.Utils.SimpleSelectParser;

/// <summary>
/// Thrown when the parsed SQL does not contain SELECT keyword.
/// </summary>
public class SelectKeywordMissingException
	: Exception
{
	/// <summary>
	/// The fixed text replaces the message passed to the constructor, so the SQL appended by
	/// Splitter never reaches Message.
	/// </summary>
	public override string Message
	{
		get
		{
			return "Parsing error. SELECT keyword missing. Make sure it is present and " +
						 " it is not commented.";
		}
	}

	public SelectKeywordMissingException(string message)
		: base(message)
	{
	}
}
