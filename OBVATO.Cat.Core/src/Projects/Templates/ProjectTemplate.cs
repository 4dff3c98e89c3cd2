/*
 * Template metadata read from each template's JSON file; Version decides whether a stored copy
 * gets replaced.
 */
namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectTemplate
{
    public required string TemplateCode { get; set; }
    public required string TemplateName { get; set; }
    public string? Description { get; set; }
    public required int Version { get; set; }
}
