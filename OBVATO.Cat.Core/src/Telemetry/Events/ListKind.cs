/*
 * Kinds of list: test, data source or query.
 */
namespace OBVATO.Cat.Core.Telemetry.Events;

public enum ListKind
{
    Test,
    DataSource,
    Query
}
