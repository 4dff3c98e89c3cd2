using System.Data.OleDb;

using OBVATO.Cat.Core.Providers.Sql;
using OBVATO.Cat.Core.Utils.Synonyms;

namespace OBVATO.Cat.Core.Providers.CsvOleDB.v1
{
	/// <summary>
	/// Settings for OleDBProvider
	/// </summary>
	public class CsvOleDBProviderSettings : ProviderSettings
	{
		/// <summary>
		/// Common directory
		/// </summary>
		public string Directory { get; set; } = ".";

		/// <summary>
		/// Additional properties of the provider
		/// </summary>
		public string ExtendedProperties { get; set; }

		/// <summary>
		/// Stays 0 when the parser finds no timeout.
		/// </summary>
		public int TimeoutInSeconds { get; set; }
	}

}
