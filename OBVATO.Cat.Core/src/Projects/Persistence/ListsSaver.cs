/*
 * Writes a project's editable, non-implicit data source, test and query lists back to their files.
 * Each list gets a format from its provider name and a file path resolved from its connection
 * string. Lists are then grouped by that path, so all lists sharing one file are serialized into a
 * single buffer. Each file is emptied and then rewritten in UTF-8 with the YAML output of every
 * list in its group.
 */
using System.Text;
using OBVATO.Cat.Core.Projects.Lists;
using OBVATO.Cat.Core.Projects.Providers.Yaml;
using OBVATO.Cat.Core.Utils.FilePathResolver;

namespace OBVATO.Cat.Core.Projects.Persistence;

public class ListsSaver : IListsSaver
{
    private readonly IPathResolver pathResolver;
    private readonly IProjectListToYamlSerializer projectListToYamlSerializer;

    public ListsSaver(IPathResolver pathResolver, IProjectListToYamlSerializer projectListToYamlSerializer)
    {
        this.pathResolver = pathResolver;
        this.projectListToYamlSerializer = projectListToYamlSerializer;
    }

    public async Task SaveListsToDiskAsync(Project project, string workingDirectory)
    {
        // Lists that are not editable or are implicit never reach the writer, so their files are
        // left as they are.
        IEnumerable<DataSourceList> editableFileBasedDataSourceLists = project.DataSourceLists
            .Where(list => list.IsEditable && !list.IsImplicit);
        IEnumerable<TestList> editableFileBasedTestLists =
            project.TestLists.Where(list => list.IsEditable && !list.IsImplicit);
        IEnumerable<QueryList> editableFileBasedQueryLists =
            project.QueryLists.Where(list => list.IsEditable && !list.IsImplicit);

        List<ListToWrite> listItemsToWrite = new List<ListToWrite>();
        listItemsToWrite.AddRange(ListItemsToWrite(editableFileBasedDataSourceLists));
        listItemsToWrite.AddRange(ListItemsToWrite(editableFileBasedTestLists));
        listItemsToWrite.AddRange(ListItemsToWrite(editableFileBasedQueryLists));

        // Grouping by resolved path lets several lists that point at one file be written together.
        // For example, two test lists whose connection string is tests.yaml produce one file with
        // both lists, rather than the second write replacing the first.
        var itemsInFiles = listItemsToWrite.GroupBy(file => file.FilePath);
        foreach (var group in itemsInFiles)
        {
            // Erase the contents of the file, let's re-write everything
            await File.WriteAllTextAsync(group.Key, string.Empty);
            // One builder per file collects the output of every list in the group, in group order.
            var stringBuilder = new StringBuilder();
            foreach (var list in group)
            {
                IEnumerable<IProjectListItem> listItemsToSerialize;
                // Items are matched to the list by list ID. Tests and templates are merged with
                // Union, which also drops duplicates, and only entries whose TestTemplateID is
                // null are kept.
                if (list.ProjectList is DataSourceList)
                    listItemsToSerialize = project.DataSources.Where(ds => ds.DataSourceListID == list.ProjectList.ListID);
                else if (list.ProjectList is TestList)
                    listItemsToSerialize = project.Tests.Union(project.TestTemplates).Where(t => t.TestListID == list.ProjectList.ListID && t.TestTemplateID == null);
                else if (list.ProjectList is QueryList)
                    listItemsToSerialize = project.Queries.Where(q => q.QueryListID == list.ProjectList.ListID);
                else
                    throw new Exception($"Saving of type {list.ProjectList.GetType().Name} is not implemented.");

                // A Csv list throws NotImplementedException here, which stops the whole save.
                switch (list.Format)
                {
                    case WritableFormat.Csv:
                        throw new NotImplementedException("TODO: add csv serializer, too");
                    case WritableFormat.Yaml:
                    {
                        projectListToYamlSerializer.Serialize(list.ProjectList, listItemsToSerialize, stringBuilder);
                        break;
                    }
                }
            }

            // The collected text for every list in the group replaces the file's contents in
            // UTF-8.
            File.WriteAllText(group.Key, stringBuilder.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// This method yields its entries lazily, so the format checks run while AddRange enumerates
    /// them. An unsupported provider therefore throws during collection, before any file is opened.
    /// </summary>
    private IEnumerable<ListToWrite> ListItemsToWrite(IEnumerable<IProjectList> projectLists)
    {
        foreach (var list in projectLists)
        {
            WritableFormat writableFormat;
            // Matching ignores case under the current culture. Because "csv" is tested first, a
            // provider name containing both "csv" and "yaml" counts as Csv.
            if (list.ProviderNameAndVersion.Contains("csv",
                    StringComparison.CurrentCultureIgnoreCase))
            {
                writableFormat = WritableFormat.Csv;
            }
            else if (list.ProviderNameAndVersion.Contains("yaml",
                         StringComparison.CurrentCultureIgnoreCase))
            {
                writableFormat = WritableFormat.Yaml;
            }
            else
            {
                throw new Exception("The provider " + list.ProviderNameAndVersion + " does not support " +
                                    "writing back to disk.");
            }

            // The resolved path is both the write target and the grouping key used above.
            string filePath = pathResolver.Resolve(list.ConnectionString);
            yield return new ListToWrite(writableFormat, filePath, list);
        }
    }
}
