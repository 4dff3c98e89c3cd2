/*
 * Carries a command text, an optional data source name and a set of data source definitions to a
 * command invocation, all filled by the constructor.
 */
using System.Collections.Generic;
using OBVATO.Cat.Core.Annotations;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Commands
{
    internal class InvokeCommandCommandParameters : CatCommandParameters
    {
        [Annotation("SQL (or PS if using PowerShell principal, or SH if using BASH principal) command to be executed on the server.")]
        public string Command { get; set; }

        [Annotation("specifies the name of the DataSource that will be checked by command. If not specified first data source is picked from project descriptor file.")]
        public string DataSourceName { get; set; }

        /// <summary>
        /// A public field rather than a property, so it carries no annotation; the constructor
        /// stores the reference it receives.
        /// </summary>
        public IEnumerable<DataSourceDefinition> DataSourceDefinitions;


        /// <summary>
        /// Arguments are assigned without checks, so null values pass through unchanged.
        /// </summary>
        public InvokeCommandCommandParameters(string command, string dataSourceName, IEnumerable<DataSourceDefinition> dataSourceDefinitions)
        {
            DataSourceDefinitions = dataSourceDefinitions;

            Command = command;
            DataSourceName = dataSourceName;
        }
    }
}
