/*
 * Turns query lists into a List of QueryDefinition values.
 */
using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects.Loaders;

public interface IQueryLoader
{
    List<QueryDefinition> Load(IEnumerable<QueryList> queryLists);
}
