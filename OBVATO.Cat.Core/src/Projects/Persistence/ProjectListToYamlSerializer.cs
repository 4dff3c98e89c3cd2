using System.Text;
using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    /// <summary>
    /// Writes the items of a Yaml@1 list under the keys of its query path, so that the list's own
    /// query reads them back: "/Tests" gives a root key Tests holding the items, "/" a bare list.
    /// </summary>
    public class ProjectListToYamlSerializer : IProjectListToYamlSerializer
    {
        private readonly ISettingsToYamlSerializer settingsToYamlSerializer;

        public ProjectListToYamlSerializer(ISettingsToYamlSerializer settingsToYamlSerializer)
        {
            this.settingsToYamlSerializer = settingsToYamlSerializer;
        }

        public void Serialize(IProjectList projectList, IEnumerable<IProjectListItem> items, StringBuilder sb)
        {
            string[] path = projectList.Query.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<IProjectListItem> itemList = items.ToList();

            for (int i = 0; i < path.Length; i++)
            {
                sb.Append(new string(' ', 2 * i)).Append(path[i]).Append(':');
                // An empty list is written as [] so the key still holds a list.
                sb.AppendLine(i == path.Length - 1 && itemList.Count == 0 ? " []" : "");
            }

            if (path.Length == 0 && itemList.Count == 0)
            {
                sb.AppendLine("[]");
            }

            foreach (IProjectListItem item in itemList)
            {
                settingsToYamlSerializer.SerializeSettings(sb, item.Settings, 2 * path.Length);
            }
        }
    }
}
