/*
 * Appends a project list and its items as YAML to a caller-owned StringBuilder.
 */
using OBVATO.Cat.Core.Projects.Lists;
using System.Text;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    public interface IProjectListToYamlSerializer
    {
        void Serialize(IProjectList projectList, IEnumerable<IProjectListItem> items, StringBuilder sb);
    }
}
