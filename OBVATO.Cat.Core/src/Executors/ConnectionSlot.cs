/*
 * Names which of three roles a connection fills: first query, second query or output.
 */
namespace OBVATO.Cat.Core.Executors;

public enum ConnectionSlot
{
    FirstQuery,
    SecondQuery,
    Output
}
