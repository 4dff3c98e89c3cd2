/*
 * Kinds of project provider: a YAML file provider or an empty one.
 */
namespace OBVATO.Cat.Core.Projects.Providers
{
    internal enum ProjectProviderType
    {
        YamlFileProjectProvider,
        EmptyProjectProvider
    }
}
