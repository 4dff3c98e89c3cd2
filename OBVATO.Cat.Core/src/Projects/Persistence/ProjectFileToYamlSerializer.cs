/*
 * Builds the whole project file as one YAML string in a fixed section order: data source lists,
 * query lists, test lists, outputs, then threads. For each kind, explicit lists go out as settings
 * items under their "Get List of ... from" key, and then each implicit list's items follow under
 * the root key its query names. An empty explicit-list or output section is left out, and each
 * written list or output section ends with a blank line.
 */
using System.Text;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    /// <summary>
    /// Writes the project file: the explicit lists under their "Get List of ... from" keys, the items
    /// of the project file's own (implicit) lists under their root keys, the outputs and the
    /// threads. Tests generated from templates are not written; their templates are.
    /// </summary>
    public class ProjectFileToYamlSerializer : IProjectFileToYamlSerializer
    {
        private readonly ISettingsToYamlSerializer settingsToYamlSerializer;
        private readonly IProjectListToYamlSerializer projectListToYamlSerializer;

        public ProjectFileToYamlSerializer(ISettingsToYamlSerializer settingsToYamlSerializer, IProjectListToYamlSerializer projectListToYamlSerializer)
        {
            this.settingsToYamlSerializer = settingsToYamlSerializer;
            this.projectListToYamlSerializer = projectListToYamlSerializer;
        }

        public string GetProjectFileYaml(Project project)
        {
            var sb = new StringBuilder();

            WriteLists(sb, "Get List of Data Sources from", project.DataSourceLists);
            foreach (DataSourceList list in project.DataSourceLists.Where(l => l.IsImplicit))
            {
                // Only data sources whose list ID matches go under this list, so items of other
                // lists are not repeated here.
                WriteItems(sb, list, project.DataSources.Where(ds => ds.DataSourceListID == list.DataSourceListID));
            }

            WriteLists(sb, "Get List of Queries from", project.QueryLists);
            foreach (QueryList list in project.QueryLists.Where(l => l.IsImplicit))
            {
                WriteItems(sb, list, project.Queries.Where(q => q.QueryListID == list.QueryListID));
            }

            WriteLists(sb, "Get List of Tests from", project.TestLists);
            foreach (TestList list in project.TestLists.Where(l => l.IsImplicit))
            {
                // Union merges tests and templates and drops an item found in both; the
                // TestTemplateID filter keeps only items with no template ID, so tests generated
                // from a template are not written.
                WriteItems(sb, list, project.Tests.Union(project.TestTemplates)
                    .Where(t => t.TestListID == list.TestListID && t.TestTemplateID == null));
            }

            WriteOutputs(sb, project.Outputs);

            // ThreadsRaw is written as stored, without quoting; a blank value writes no Threads
            // key.
            if (!string.IsNullOrWhiteSpace(project.ThreadsRaw))
            {
                sb.AppendLine($"Threads: {project.ThreadsRaw}");
            }

            return sb.ToString();
        }

        private void WriteLists(StringBuilder sb, string key, IEnumerable<IProjectList> lists)
        {
            // Implicit lists are skipped here; their items are written through WriteItems instead.
            List<IProjectList> explicitLists = lists.Where(l => !l.IsImplicit).ToList();
            if (explicitLists.Count == 0)
            {
                return;
            }

            sb.AppendLine($"{key}:");
            foreach (IProjectList list in explicitLists)
            {
                // Each list's settings become one "- Key: value" item, indented two spaces under
                // the key.
                settingsToYamlSerializer.SerializeSettings(sb, list.Settings, 2);
            }

            sb.AppendLine();
        }

        /// <summary>
        /// The items of an implicit list, under the key its query names ("/Data Sources").
        /// </summary>
        private void WriteItems(StringBuilder sb, IProjectList list, IEnumerable<IProjectListItem> items)
        {
            // The list serializer writes the root keys from the list's query, then the items
            // beneath them.
            projectListToYamlSerializer.Serialize(list, items, sb);
            sb.AppendLine();
        }

        private void WriteOutputs(StringBuilder sb, IEnumerable<OutputDefinition> outputs)
        {
            // Materialized once so the emptiness check and the loop see the same outputs.
            List<OutputDefinition> outputList = outputs.ToList();
            if (outputList.Count == 0)
            {
                return;
            }

            sb.AppendLine("Outputs:");
            foreach (OutputDefinition output in outputList)
            {
                // The keys the outputs parser reads.
                var settings = new Row("output");
                AddIfSet(settings, "Format", output.Format);
                AddIfSet(settings, "Path", output.Path);
                AddIfSet(settings, "File", output.File);
                AddIfSet(settings, "Database", output.Database);
                AddIfSet(settings, "Table", output.Table);
                // The StoredProcedure value is written under the key "Procedure".
                AddIfSet(settings, "Procedure", output.StoredProcedure);
                settingsToYamlSerializer.SerializeSettings(sb, settings, 2);
            }

            sb.AppendLine();
        }

        private static void AddIfSet(Row settings, string key, string? value)
        {
            // Blank or whitespace values add no key, so unset settings do not appear as empty
            // entries.
            if (!string.IsNullOrWhiteSpace(value))
            {
                settings[key] = value;
            }
        }
    }
}
