/*
 * Writes a project back out as YAML text: data source settings, then the tests not made from a
 * template, then outputs if there are any, then the thread count when it is not 1. Each settings
 * row becomes one list item through serializeSettings. Each output becomes an item whose keys
 * depend on which of its fields are set, with Database first, then File, then Path.
 */
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Providers.Yaml;
using System.Text;

namespace OBVATO.Cat.Core.Projects
{
    public class ProjectYamlSerializer : IProjectYamlSerializer
    {
        private void serializeSettings(StringBuilder sb, Row settings)
        {
            foreach (var kvp in settings)
            {
                // The first key of the row opens the list item with '- '; the other keys are
                // indented two spaces so they stay inside the same item.
                if (kvp.Key == settings.Keys.First())
                {
                    sb.Append($"- {kvp.Key}: ");
                }
                else
                {
                    sb.Append($"  {kvp.Key}: ");
                }
                // A value with a line break is written as a YAML literal block. Carriage returns
                // are dropped, the text is split on line feeds with empty lines removed, and each
                // line is indented ten spaces, so "a\r\n\r\nb" gives the two lines a and b.
                if (kvp.Value?.ToString()?.Contains('\r') == true || kvp.Value ?.ToString()?.Contains('\n') == true )
                {
                    sb.AppendLine(" |");
                    foreach (var line in (kvp.Value?.ToString() ?? "").Replace("\r","").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        sb.AppendLine($"          {line}");
                    }                    
                }
                else
                {
                    sb.AppendLine(kvp.Value?.ToString() ?? "");
                }
            }
        }

        public string GetYaml(Project project)
        {
            var sb = new StringBuilder();

            sb.AppendLine("Data Sources:");
            foreach (DataSourceDefinition ds in project.DataSources)
            {
                serializeSettings(sb, ds.Settings);
            }

            sb.AppendLine();
            sb.AppendLine("Tests:");
            foreach (TestDefinition t in project.Tests)
            {
                // Tests generated from a template are not written back. Only tests without
                // one appear under Tests.
                if (t.TestTemplateID != null)
                {
                    continue;
                }
                serializeSettings(sb, t.Settings);
            }

            if (project.Outputs.Any())
            {
                sb.AppendLine();
                // The header line is left open. Each kind of output below ends it with AppendLine
                // before writing its own item, while an output with only a format finishes the
                // current line with that format.
                sb.Append("Outputs:");
                foreach (OutputDefinition o in project.Outputs)
                {
                    if (!string.IsNullOrWhiteSpace(o.Database))
                    {
                        sb.AppendLine();
                        sb.AppendLine($"- Database: {o.Database}");
                        if (!string.IsNullOrWhiteSpace(o.Table))
                        {
                            sb.AppendLine($"  Table: {o.Table}");
                        }
                        else if (!string.IsNullOrWhiteSpace(o.StoredProcedure))
                        {
                            sb.AppendLine($"  Procedure: {o.StoredProcedure}");
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(o.File))
                    {
                        sb.AppendLine();
                        sb.AppendLine($"- File: {o.File}");
                        sb.AppendLine($"  Format: {o.Format}");
                    }
                    else if (!string.IsNullOrWhiteSpace(o.Path))
                    {
                        sb.AppendLine();
                        sb.AppendLine($"- Path: {o.Path}");
                        sb.AppendLine($"  Format: {o.Format}");
                    }
                    else
                    {
                        sb.AppendLine(" " + o.Format);
                    }
                }
            }


            sb.AppendLine();
            if (project.Threads != 1)
            {
                sb.AppendLine($"Threads: {project.Threads}");
            }

            return sb.ToString();
        }
    }
}
