/*
 * One named set entry: its name, data source name and query.
 */
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Projects.ParsedObjects
{
    public record struct NamedSet
    (
        string Name,
        string DataSourceName,
        string Query
    );
}
