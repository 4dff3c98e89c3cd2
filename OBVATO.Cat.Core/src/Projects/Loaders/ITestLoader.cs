/*
 * Loads tests from test lists and returns the templates separately through an out parameter.
 */
using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects.Loaders;

public interface ITestLoader
{
    IEnumerable<TestDefinition> Load(IEnumerable<TestList> testLists, out IEnumerable<TestDefinition> testTemplates);
}
