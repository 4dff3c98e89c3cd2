/*
 * Input of test generation: the project and the ID of the template to generate from.
 */
using System;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Commands;

internal class GenerateTestsCommandParameters : CatCommandParameters
{
    public required Project Project { get; set; }
    public Guid TemplateID { get; set; }
}
