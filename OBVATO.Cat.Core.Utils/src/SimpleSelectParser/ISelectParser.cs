namespace OBVATO.Cat.Core.Utils.SimpleSelectParser;

public interface ISelectParser
{
	/// <summary>
	/// The only supported statement is the SELECT statement without JOINS.
	/// All the original formatting of the SELECT statement is not preserved 
	/// except invalid new lines and extra spaces.
	/// </summary>
	ISelectStructure Parse(string sql);
}
