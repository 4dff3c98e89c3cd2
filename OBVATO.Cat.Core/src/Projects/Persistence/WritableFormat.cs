/*
 * Writable file formats: CSV or YAML.
 */
namespace OBVATO.Cat.Core.Projects.Persistence;

internal enum WritableFormat
{
    Csv,
    Yaml
}
