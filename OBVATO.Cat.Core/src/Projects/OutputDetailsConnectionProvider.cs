/*
 * Finds a connection string for the current session's project. It walks the outputs that name a
 * database, in order, and returns the connection string of the first matching data source whose
 * provider is SqlServer@2.
 */
using System;
using System.Linq;

using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Lists;



namespace OBVATO.Cat.Core.Projects
{
	public class OutputDetailsConnectionProvider : IOutputDetailsConnectionProvider
	{
		ICurrentSessionAccessor currentSession;


		public OutputDetailsConnectionProvider(ICurrentSessionAccessor currentSession)
		{
			this.currentSession = currentSession;
		}

        public string GetConnectionString()
        {
			var project = currentSession.Current?.Project;
			
			// Throws when the session has no current value or no project, rather than returning
			// null.
			if (project == null)
				throw new Exception("No project is open");

			var outputs 
				= project
						.Outputs
						.Where(o => !string.IsNullOrWhiteSpace( o.Database ));

			foreach (var output in outputs)
			{
				var dataSource = 
					project
						.DataSources
						.FirstOrDefault(ds => NameMatching.Same(ds.Name.Trim(), output.Database?.Trim()));
				
				// Example: an output with Database "Results" and a data source named " results "
				// with provider "sqlserver@2" returns that source's connection string. If no
				// output qualifies, the method returns null.
				if(dataSource is not null && dataSource.ProviderTypeAndVersion.Trim().Equals("SqlServer@2", StringComparison.CurrentCultureIgnoreCase ))
					return dataSource.ConnectionString;
			}
			return null;
		}
    }
}
