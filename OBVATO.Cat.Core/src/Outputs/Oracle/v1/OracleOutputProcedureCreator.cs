/*
 * Makes sure an Oracle package exposing a SAVE_TEST_RESULT procedure exists under the given name,
 * creating it together with its CAT_TEST_RESULT table when it is missing.
 * CreateDefaultProcedureIfNotExists first validates the parsed name and may switch the connection
 * to the named catalog. It then queries the data dictionary for the package and returns early if
 * it is found. Otherwise it asks the injected table creator for the result table in the same
 * schema, and finally runs the package specification and the package body as two separate DDL
 * statements on the same open connection.
 */
using System.Data.Common;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Outputs.Utils;
using Oracle.ManagedDataAccess.Client;
using Serilog;

namespace OBVATO.Cat.Core.Outputs.Oracle.v1;

/// <summary>
/// Output procedure creator for oracle database
/// When no schema is specified and package does not exists, the default schema and package will be created instead.
/// When no schema is specified and the package exists it will be reused for saving results.
/// </summary>
/// <param name="logger">logger</param>
/// <param name="oracleOutputTableCreator">oracle output table creator</param>
public class OracleOutputProcedureCreator(ILogger logger, OracleOutputTableCreator oracleOutputTableCreator) : OutputProcedureCreator
{
    /// <summary>
    /// SchemaName must be non-blank even when only a one-part name was given, because it is also
    /// used to build the result table's two-part name further down; the connection must already be
    /// open.
    /// </summary>
    public override void CreateDefaultProcedureIfNotExists(object openConnection, DatabaseObjectName databaseObjectName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseObjectName.SchemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseObjectName.ObjectName);

        // A name like catalog.schema.package (three parts) is rejected here, so Oracle targets are
        // at most schema.package.
        if (databaseObjectName.NumberOfProvidedParts > 2)
        {
            throw new CatException($"The output object for ORACLE ('{databaseObjectName.OriginalName}') has incorrect form." +
                                   $" Specify either one or two part name.", "The output object for ORACLE has an incorrect number of parts.");
        }

        // The cast throws if a connection of another provider is passed in.
        var oracleConnection = (OracleConnection)openConnection;

        //changing database if specified
        string? originalDatabase = null;

        // The database is switched only when a catalog is given and differs from the current one,
        // so originalDatabase stays null otherwise and the final restore is skipped.
        if (!string.IsNullOrWhiteSpace(databaseObjectName.CatalogName) && oracleConnection.Database != databaseObjectName.CatalogName)
        {
            originalDatabase = oracleConnection.Database;
            oracleConnection.ChangeDatabase(databaseObjectName.CatalogName);
        }

        // Double quotes make Oracle keep the exact case. For example, schema TESTS and object
        // CAT_OUTPUT give "TESTS"."CAT_OUTPUT" for a two-part name, but only "CAT_OUTPUT" for a
        // one-part name, which Oracle resolves in the session's current schema.
        string packageNameExtended = $"\"{databaseObjectName.ObjectName}\"";
        if (databaseObjectName.NumberOfProvidedParts == 2)
        {
            packageNameExtended = $"\"{databaseObjectName.SchemaName}\".{packageNameExtended}"; //add schema name
        }

        using var command = oracleConnection.CreateCommand();
        // With BindByName, :objectName and :owner are matched by name rather than by the order in
        // which the parameters are added, so owner can be appended afterwards in the else branch.
        command.BindByName = true;
        command.Parameters.Add(new OracleParameter("objectName", databaseObjectName.ObjectName));

        //does package exist?
        if (databaseObjectName.NumberOfProvidedParts == 1)
        {
            // For a one-part name, only objects owned by the connected user are searched, and the
            // comparison is case-sensitive, so the name must match the dictionary spelling.
            command.CommandText = "SELECT SIGN(COUNT(*)) AS PACKAGE_COUNT FROM user_procedures WHERE OBJECT_NAME = :objectName";
        }
        else
        {
            // For a two-part name, all_procedures is filtered by owner, which covers only objects
            // the connected user is allowed to see.
            command.CommandText = "SELECT SIGN(COUNT(*)) AS PACKAGE_COUNT FROM sys.all_procedures WHERE OBJECT_NAME  = :objectName AND OWNER = :owner";
            command.Parameters.Add(new OracleParameter("owner", databaseObjectName.SchemaName));
        }

        // SIGN(COUNT(*)) collapses any number of matching rows to 0 or 1, so the test below works
        // even when several rows match. Oracle returns NUMBER as decimal, and the fallback 0m
        // keeps the unboxing cast valid when the result is null.
        var objectCount = (decimal)(command.ExecuteScalar() ?? 0m);

        if (objectCount == 1) //package found!
        {
            logger.Verbose($"Package '{packageNameExtended} for OracleOutput already exists.");
            return;
        }

        //package does not exist => create default package if needed
        logger.Information($"Package '{packageNameExtended}' for storing results of tests does not exist yet. CAT will attempt to create it.");

        //we create table for saving results as well before the package is created.
        oracleOutputTableCreator.CreateDefaultTableIfNotExists(oracleConnection, new DatabaseObjectName($"\"{databaseObjectName.SchemaName}\".\"CAT_TEST_RESULT\"", oracleConnection.Database, databaseObjectName.SchemaName ?? "", "CAT_TEST_RESULT", 2));

        //create package specification
        var createSpecification =
            $"""
             CREATE OR REPLACE PACKAGE {packageNameExtended} AS 
             PROCEDURE SAVE_TEST_RESULT(
                     C_EXECUTION_GUID CHAR,
                     C_PROJECT NVARCHAR2,
                     C_FULL_NAME NVARCHAR2,
                     C_TEST_RESULT VARCHAR2,
                     C_STARTED_ON TIMESTAMP,
                     C_FINISHED_ON TIMESTAMP,
                     C_RAW_MESSAGE NCLOB,
                     C_EXCEPTION NCLOB,
                     C_DESCRIPTION NVARCHAR2,
                     C_FIRST_DATA_SOURCE NVARCHAR2,
                     C_FIRST_QUERY NCLOB,
                     C_SECOND_DATA_SOURCE NVARCHAR2,
                     C_SECOND_QUERY NCLOB,
                     C_EXPECTATION VARCHAR2,
                     C_KEY NVARCHAR2,
                     C_METADATA NVARCHAR2,
                     C_TAGS NVARCHAR2,
                     C_SUITE NVARCHAR2,
                     C_TEST_CASE NVARCHAR2,
                     C_TEST_ORDER INT,
                     C_NAME NVARCHAR2,
                     C_TIMEOUT INT,
                     C_MAXIMUM_ERRORS_LOGGED INT,
                     C_THREAD_NUMBER INT,
                     C_MESSAGE NCLOB,
                     C_NUMBER_OF_ERRORS INT,
                     C_LOG_NUMBER_OF_ERRORS INT
             ); 
             END;
             """;

        // A second command without bound parameters is used for the DDL, and it is reused for both
        // the specification and the body.
        using var command2 = oracleConnection.CreateCommand();
        command2.CommandText = createSpecification;

        // The whole script is logged before execution, so a failing CREATE can be reproduced by
        // hand.
        logger.Information($"Going to create the package using this script: {Environment.NewLine + Environment.NewLine}" + command2.CommandText);

        // The specification has to exist before the body can be created, and the parameter list
        // below must stay identical to the one in the body.
        command2.ExecuteNonQuery();

        //package body
        command2.CommandText = $"""
                                    CREATE OR REPLACE PACKAGE BODY {packageNameExtended} AS  
                                    PROCEDURE SAVE_TEST_RESULT(
                                        C_EXECUTION_GUID CHAR,
                                        C_PROJECT NVARCHAR2,
                                        C_FULL_NAME NVARCHAR2,
                                        C_TEST_RESULT VARCHAR2,
                                        C_STARTED_ON TIMESTAMP,
                                        C_FINISHED_ON TIMESTAMP,
                                        C_RAW_MESSAGE NCLOB,
                                        C_EXCEPTION NCLOB,
                                        C_DESCRIPTION NVARCHAR2,
                                        C_FIRST_DATA_SOURCE NVARCHAR2,
                                        C_FIRST_QUERY NCLOB,
                                        C_SECOND_DATA_SOURCE NVARCHAR2,
                                        C_SECOND_QUERY NCLOB,
                                        C_EXPECTATION VARCHAR2,
                                        C_KEY NVARCHAR2,
                                        C_METADATA NVARCHAR2,
                                        C_TAGS NVARCHAR2,
                                        C_SUITE NVARCHAR2,
                                        C_TEST_CASE NVARCHAR2,
                                        C_TEST_ORDER INT,
                                        C_NAME NVARCHAR2,
                                        C_TIMEOUT INT,
                                        C_MAXIMUM_ERRORS_LOGGED INT,
                                        C_THREAD_NUMBER INT,
                                        C_MESSAGE NCLOB,
                                        C_NUMBER_OF_ERRORS INT,
                                        C_LOG_NUMBER_OF_ERRORS INT
                                    ) IS
                                    BEGIN 
                                            INSERT INTO CAT_TEST_RESULT
                                            (
                                                EXECUTION_GUID, PROJECT, FULL_NAME, TEST_RESULT, STARTED_ON, FINISHED_ON, 
                                                RAW_MESSAGE, EXCEPTION, DESCRIPTION, FIRST_DATA_SOURCE, FIRST_QUERY, 
                                                SECOND_DATA_SOURCE, SECOND_QUERY, EXPECTATION, KEY, METADATA, TAGS, 
                                                SUITE, TEST_CASE, TEST_ORDER, NAME, TIMEOUT, MAXIMUM_ERRORS_LOGGED, 
                                                THREAD_NUMBER, MESSAGE, NUMBER_OF_ERRORS, LOG_NUMBER_OF_ERRORS
                                            )
                                            VALUES(
                                                C_EXECUTION_GUID, C_PROJECT, C_FULL_NAME, C_TEST_RESULT, C_STARTED_ON, C_FINISHED_ON,
                                                C_RAW_MESSAGE, C_EXCEPTION, C_DESCRIPTION, C_FIRST_DATA_SOURCE, C_FIRST_QUERY,
                                                C_SECOND_DATA_SOURCE, C_SECOND_QUERY, C_EXPECTATION, C_KEY, C_METADATA, C_TAGS,
                                                C_SUITE, C_TEST_CASE, C_TEST_ORDER, C_NAME, C_TIMEOUT, C_MAXIMUM_ERRORS_LOGGED,
                                                C_THREAD_NUMBER, C_MESSAGE, C_NUMBER_OF_ERRORS, C_LOG_NUMBER_OF_ERRORS
                                            );
                                    END SAVE_TEST_RESULT; 
                                    END;
                                """;
        // The INSERT names CAT_TEST_RESULT without a schema, so Oracle resolves it when the
        // package body compiles, in the schema where the package is created. The column list and
        // the VALUES list must stay in the same order.
        logger.Information($"Going to create the package body using this script: {Environment.NewLine + Environment.NewLine}" + command2.CommandText);
        // If the table is missing or its columns differ, the body compiles with errors at this
        // point.
        command2.ExecuteNonQuery();

        // Only a database switched at the start of this method is switched back here.
        if (originalDatabase != null)
        {
            oracleConnection.ChangeDatabase(originalDatabase);
        }
    }
}
