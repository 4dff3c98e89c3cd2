/*
 * Builds a project without a project file: one implicit data source list, one test list and one
 * query list, all derived from the same path, and no output definitions. A string parameter is
 * used as that path and also resolves ProjectPathInfo. Any other parameter, or null, leaves the
 * path empty and ProjectPathInfo unset.
 */
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects.Providers;

internal class EmptyProjectProvider : IProjectProvider
{
    private IProjectPathResolver projectPathResolver;

    public EmptyProjectProvider(IProjectPathResolver projectPathResolver)
    {
        this.projectPathResolver = projectPathResolver;
    }

    public Project GetProject(object parameter = null, ErrorAction errorAction = ErrorAction.Stop)
    {
        /* Various bunch of Data, tests and query lists */
        string filePath = parameter as string ?? "";
        var dataSourceList = DataSourceList.GetImplicitDataSourceList(filePath, "Data Sources");
        var testList = TestList.GetImplicitTestList(filePath, "Tests");
        var queryList = QueryList.GetImplicitQueryList(filePath, "Queries");

        Project project = new Project(new List<DataSourceList>() { dataSourceList},
            new List<TestList>() { testList }, new List<QueryList>() { queryList }, new List<OutputDefinition>(), "1", null);

        //Add project path (it helps to find source code or download data if needed)
        if (parameter != null)
        {
            // The second cast matches the fallback above. A non-string parameter, such as a
            // number, passes the null check but gets no path info.
            string projectPath = parameter as string;
            if (projectPath != null)
            {
                project.ProjectPathInfo = projectPathResolver.GetProjectPathInfo(projectPath);
            }
        }

        return project;
    }
}
