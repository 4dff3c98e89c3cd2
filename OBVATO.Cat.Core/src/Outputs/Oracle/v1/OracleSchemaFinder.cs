/*
 * Asks Oracle for the session's current schema through SYS_CONTEXT('USERENV','CURRENT_SCHEMA'),
 * which follows ALTER SESSION SET CURRENT_SCHEMA rather than simply the login user.
 */
using OBVATO.Cat.Core.Outputs.Utils;
using Oracle.ManagedDataAccess.Client;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

/// <summary>
/// Default database object schema finder for Oracle database.
/// </summary>
public class OracleSchemaFinder : DefaultSchemaFinder
{
    protected override string? FindDefaultSchemaImplementation(object openConnection)
    {
        using var command = new OracleCommand("SELECT SYS_CONTEXT('USERENV', 'CURRENT_SCHEMA') FROM DUAL", (OracleConnection)openConnection);
        return (string?)command.ExecuteScalar();
    }
}
