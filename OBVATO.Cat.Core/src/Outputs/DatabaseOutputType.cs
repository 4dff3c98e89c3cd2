/*
 * Kind of database output target: a table or a stored procedure.
 */
namespace OBVATO.Cat.Core.Outputs
{
    public enum DatabaseOutputType
    {
        Table,
        StoredProcedure
    }
}
