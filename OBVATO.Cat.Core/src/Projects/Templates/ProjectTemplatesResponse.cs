/*
 * Shape of the template list reply; Templates stays empty when the JSON lacks it.
 */
namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectTemplatesResponse
{
    public IEnumerable<ProjectTemplate> Templates { get; set; } = Array.Empty<ProjectTemplate>();
}
