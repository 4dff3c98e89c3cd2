/*
 * Fills a target directory from a template directory in four ordered steps: optional clearing,
 * copying, choosing and renaming the project file, then replacing the {{ProjectName}} placeholder
 * in text files. Renaming comes before the placeholder pass, so the renamed project file is among
 * the files rewritten. Any failure along the way is rethrown as a single CatException that wraps
 * the cause.
 */
using OBVATO.Cat.Core.Exceptions;
using Serilog;
using OBVATO.Cat.Core.Utils.FileSystem;

namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectContentInitializer : IProjectContentInitializer
{
    private ILogger logger;

    public ProjectContentInitializer(Serilog.ILogger logger)
    {
        this.logger = logger;
    }

    public void InitializeProject(string templateDirectory, string targetDirectory, string projectName, bool commented,
        bool overwrite)
    {
        try
        {
            logger.Information("Going to initailize project content in the directory: " + targetDirectory);

            // Clearing must come before the copy; done afterwards, it would remove the template
            // files just copied.
            if (overwrite)
            {
                logger.Information("Force switch was used, clearing the target directory...");
                DirectoryUtils.ClearDirectoryContent(targetDirectory);
            }

            CopyContent(templateDirectory, targetDirectory);

            RenameProjectFile(commented, projectName, targetDirectory);

            ReplaceProjectNameInFiles(targetDirectory, projectName);
        }
        catch (Exception ex)
        {
            throw CatException.Safe(
                "Failed to extract the project template to the target directory.", ex);
        }
    }

    private static void CopyContent(string templateDirectory, string targetDirectory)
    {
        DirectoryUtils.CopyDirectory(templateDirectory, targetDirectory, true);
    }

    private static void RenameProjectFile(bool commented, string projectName, string targetDirectory)
    {
        string sourceProjectFile;
        // The template carries both variants, and the unused one is deleted so only one project
        // file remains. File.Delete does not throw when that file is absent.
        if (commented)
        {
            sourceProjectFile = Path.Combine(targetDirectory,"ProjectFileCommented.cat.yaml");
            File.Delete(Path.Combine(targetDirectory, "ProjectFile.cat.yaml"));
        }
        else
        {
            sourceProjectFile = Path.Combine(targetDirectory, "ProjectFile.cat.yaml");
            File.Delete(Path.Combine(targetDirectory, "ProjectFileCommented.cat.yaml"));
        }

        // The check ignores case: "Demo" becomes "Demo.cat.yaml", while "Demo.CAT.yaml" is kept as
        // given. File.Move throws if a file with the final name already exists.
        if (!projectName.ToLower().EndsWith(".cat.yaml"))
        {
            projectName += ".cat.yaml";
        }
        File.Move(sourceProjectFile, Path.Combine(targetDirectory, projectName));
    }

    private static void ReplaceProjectNameInFiles(string targetDirectory, string projectName)
    {
        // The placeholder takes the project's name, not its file's: "Demo.cat.yaml" gives "Demo".
        if (projectName.EndsWith(".cat.yaml", StringComparison.OrdinalIgnoreCase))
            projectName = projectName[..^".cat.yaml".Length];

        string[] filesForReplacement = new string[] {".yaml", ".ps1", ".md", ".html" };

        //Loop over just created files in the target directory,... to replace the project name templates
        foreach (string filePath in Directory.GetFiles(targetDirectory, "*.*", SearchOption.AllDirectories))
        {
            // Extensions are lowercased before matching, so "README.MD" is rewritten too. Files
            // with other extensions are left untouched.
            if (filesForReplacement.Contains(Path.GetExtension(filePath).ToLower()))
            {
                string fileContent = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                // The placeholder match ignores case, so "{{projectname}}" is replaced as well.
                // Each file is read and written back as UTF-8.
                fileContent = fileContent.Replace("{{ProjectName}}", projectName, StringComparison.CurrentCultureIgnoreCase);
                File.WriteAllText(filePath, fileContent, System.Text.Encoding.UTF8);
            }
        }
    }
}
