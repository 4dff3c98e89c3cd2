/*
 * Gathers the options for generating a new project from a template: template code, project name,
 * output location, and flags for commenting, overwriting, online templates and wrapping in a
 * folder. Annotations describe each option and mark the template code and project name as
 * required.
 */
using OBVATO.Cat.Core.Annotations;

namespace OBVATO.Cat.Core.Commands
{
    internal class NewProjectCommandParameters : CatCommandParameters
    {
        [Annotation("Project template code for new project generation. To list available templates use template list command. New template can be set to project afterwards with changing of Template property in project descriptor file (project.info.[yaml]|[json])", Required = true)]
        public string TemplateCode { get; set; }

        [Annotation("Project name. it is used for replacing '{PROJECT_NAME}' tag in template folder structure and file content so that such tags are replaced by projectName argument value.", Required = true)]
        public string ProjectName { get; internal set; }

        [Annotation("Target directory name where project is going to be generated. If null or empty parent folder (of project) is used as a output root. If wrapInDirectory argument is also specified, project folder is nested 1 more level inside of this folder. If nested folder is not specified with wrapInDirectory, project is generated in the root of the parent directory i.e. the project files are spread all around the parent folder")]
        public string TargetDirectory { get; internal set; }

        [Annotation("Specifies whether documents etc will be commented (Artifacts like tables, stored procedures, nuget packages. Attribute values is FALSE by default.")]
        public bool Commented { get; set; }

        [Annotation("Specifies if user wants to overwrite an existing project in the project path")]
        public bool Overwrite { get; set; }

        [Annotation("Specifies if user wants to fetch templates online from the github repository.")]
        public bool Online { get; set; }

        [Annotation("Specifies if user wants to wrap the project into a new parent folder (one with the project name)")]
        public bool WrapInDirectory { get; set; }
    }
}
