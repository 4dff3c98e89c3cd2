/*
 * Reads the argument list of the fixed SAVE_TEST_RESULT procedure inside a named Oracle package,
 * in declaration order, as ColumnOrParameter entries. When a schema is given it queries
 * all_arguments filtered by owner; otherwise it queries user_arguments of the connected user. A
 * catalog part is rejected.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.Utils;
using Oracle.ManagedDataAccess.Client;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

/// <summary>
/// Retriever of stored procedure structure for oracle database.
/// </summary>
public class OracleProcedureStructureRetriever : ProcedureStructureRetriever
{
    /// <summary>
    /// The command is created before the catalog check, but the using declaration disposes it when
    /// the exception is thrown.
    /// </summary>
    public override IEnumerable<ColumnOrParameter> GetParameterNames(object openConnection, DatabaseObjectName databaseObjectName)
    {
        List<ColumnOrParameter> columnNames = [];

        using var command = ((OracleConnection)openConnection).CreateCommand();

        if (!string.IsNullOrWhiteSpace(databaseObjectName.CatalogName))
        {
            throw new CatException($"It is not possible to specify catalog for output package/procedure: '{databaseObjectName.CatalogName}'.",
                "Catalog was specified for ORACLE output package/procedure.");
        }

        command.BindByName = true;
        // PACKAGE_NAME is compared exactly, so the package name needs the same case as in the data
        // dictionary.
        command.Parameters.Add(new OracleParameter("packageName", databaseObjectName.ObjectName));

        if (!string.IsNullOrWhiteSpace(databaseObjectName.SchemaName)) //optimized
        {
            // Only the package name and the owner vary here, while the procedure name stays fixed
            // in the SQL text.
            command.CommandText = "SELECT  ARGUMENT_NAME, DATA_TYPE  \n" +
                                  "FROM    sys.all_arguments \n" +
                                  "WHERE   OBJECT_NAME = 'SAVE_TEST_RESULT' -- procedure name is fixed\n" +
                                  "        AND PACKAGE_NAME  = :packageName \n" +
                                  "        AND OWNER = :owner \n" +
                                  "ORDER BY \"POSITION\"";
            command.Parameters.Add(new OracleParameter("owner", databaseObjectName.SchemaName));
        }
        else
        {
            command.CommandText = """
                                   SELECT  a.ARGUMENT_NAME, a.DATA_TYPE
                                   FROM    user_arguments a
                                   WHERE   a.OBJECT_NAME = 'SAVE_TEST_RESULT' -- procedure name is fixed
                                           AND a.PACKAGE_NAME  = :packageName 
                                   ORDER BY "POSITION"
                                   """;
        }


        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Every argument gets capacity 0 and nullable true, because only the name and the data
            // type are read. POSITION ordering keeps the entries in declared order, e.g.
            // C_EXECUTION_GUID first for the package built by OracleOutputProcedureCreator.
            columnNames.Add(new ColumnOrParameter((string)reader["ARGUMENT_NAME"], (string)reader["DATA_TYPE"], 0, true)); // oracle has only capacity of data type
        }

        return columnNames;
    }
}
