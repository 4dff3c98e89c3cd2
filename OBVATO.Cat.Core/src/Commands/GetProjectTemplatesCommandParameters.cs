/*
 * Holds the options for fetching project templates; its single flag, described by an annotation,
 * requests online fetching.
 */
using OBVATO.Cat.Core.Annotations;

namespace OBVATO.Cat.Core.Commands
{
    internal class GetProjectTemplatesCommandParameters : CatCommandParameters
    {
        [Annotation("Specifies if user wants to fetch templates online from github repository.")]
        public bool Online { get; set; }

    }
}
