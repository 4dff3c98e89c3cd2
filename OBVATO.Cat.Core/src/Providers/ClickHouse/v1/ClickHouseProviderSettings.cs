/*
 * Carries the connection string and timeout that ClickHouse queries need, alongside the members
 * inherited from ProviderSettings.
 */
using OBVATO.Cat.Core.Providers.Sql;

namespace OBVATO.Cat.Core.Providers.ClickHouse.v1
{

	/// <summary>
	/// Settings for ClickHouseProvider
	/// </summary>
	public class ClickHouseProviderSettings : ProviderSettings, ISqlProviderSettings
	{
		public string ConnectionString { get; set; }

		public int TimeoutInSeconds { get; set; }
	}

}
