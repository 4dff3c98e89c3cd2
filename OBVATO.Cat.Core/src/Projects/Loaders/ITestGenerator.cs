/*
 * Generates tests for a project from templates. errorAction defaults to ErrorAction.Stop.
 */
namespace OBVATO.Cat.Core.Projects.Loaders;

public interface ITestGenerator
{
    IEnumerable<TestGeneratorResultItem> GenerateTests(Project project, IEnumerable<TestDefinition> testTemplates, ErrorAction errorAction = ErrorAction.Stop);
}
