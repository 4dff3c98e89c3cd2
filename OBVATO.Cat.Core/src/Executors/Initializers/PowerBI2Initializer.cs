namespace OBVATO.Cat.Core.Executors.Initializers;

using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers.PowerBI.v2;
using Microsoft.AnalysisServices.AdomdClient;
using Serilog;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Process = System.Diagnostics.Process;

[SupportedOSPlatform("windows")]
public class PowerBI2Initializer(ILogger logger) : AbstractDatasourceInitializer(logger)
{
    /// <summary>
    /// Only two slots exist for Power BI; no output connection is opened, so none is closed.
    /// </summary>
    public override void FinalizeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            var initializerType = ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion);
            if (initializerType != this.GetType())
                continue;

            // First conn.
            var connection1 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery) as AdomdConnection;
            if (connection1 is null)
            {
                logger.Warning($"The first connection is already null for thread {threadNumber}, cannot close it.");
            }
            else
            {
                logger.Debug("Data source {dataSourceName}: - closing first prepared PowerBI connection, thread {threadNumber}. Hash: {hash}.", dataSource.Name, threadNumber, connection1.GetHashCode());
                connection1?.Close();
                connection1?.Dispose();
            }

            // Second conn.
            var connection2 = connectionManager.GetPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery) as AdomdConnection;
            if (connection2 is null)
            {
                logger.Warning($"The second connection is already null for thread {threadNumber}, cannot close it.");
            }
            else
            {
                logger.Debug("Data source {dataSourceName}: - closing second prepared PowerBI connection, thread {threadNumber}. Hash: {hash}.", dataSource.Name, threadNumber, connection2.GetHashCode());
                connection2?.Close();
                connection2?.Dispose();
            }
        }
    }

    public override void FinalizeProvider(IConnectionManager connectionManager)
    {
    }

    /// <summary>
    /// Each Power BI source gets two connections to the local model that Power BI Desktop has open
    /// for the configured file. Each one is registered right after it opens, so a failure on the
    /// second leaves the first already registered.
    /// </summary>
    public override void InitializeDataSources(IConnectionManager connectionManager, IEnumerable<DataSourceDefinition> dataSources)
    {
        foreach (var dataSource in dataSources)
        {
            var initializerType = ProviderInitializerMapper.GetInitializerForProvider(dataSource.ProviderTypeAndVersion);
            if (initializerType != this.GetType())
                continue;

            // File name shall track - e.g. "c:/temp/copy" + ".pbit", "copy" is what the user can choose in the GUI.
            string name = dataSource.Settings.GetRequiredValue<string>(CatSynonym.File);

            // The connection string is built once and used for both connections, so the running
            // process is located only once per source.
            string connectionStringLocal = BuildLocalConnectionString(name);

            var connection1 = new AdomdConnection(connectionStringLocal);
            logger.Debug("Data source {dataSourceName}: - opening first prepared PowerBI connection. Hash: {hash}.", dataSource.Name, connection1.GetHashCode());
            this.OpenConnection(connection1, dataSource.Name, threadNumber, ConnectionSlot.FirstQuery);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.FirstQuery, connection1);

            var connection2 = new AdomdConnection(connectionStringLocal);
            logger.Debug("Data source {dataSourceName}: - opening second prepared PowerBI connection. Hash: {hash}.", dataSource.Name, connection2.GetHashCode());
            this.OpenConnection(connection2, dataSource.Name, threadNumber, ConnectionSlot.SecondQuery);
            connectionManager.AddPerThreadAndDataSourceConnection(dataSource.Name, ConnectionSlot.SecondQuery, connection2);
        }
    }


    /// <summary>
    /// Logs the failing source, thread and slot, then rethrows.
    /// </summary>
    private void OpenConnection(AdomdConnection connection, string dataSourceName, int threadNumber, ConnectionSlot connectionSlot)
    {
        try
        {
            connection.Open();
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Failed to open prepared connection for data source {dataSourceName}, thread {threadNumber}, slot {slot}.", dataSourceName, threadNumber, connectionSlot);
            throw;
        }
    }

    /// <summary>
    /// Finds the msmdsrv process whose parent window is titled with the file name, on its own or as
    /// "&lt;name&gt; - Power BI Desktop" (case-insensitive). It reads the workspace folder from
    /// that process's command line and the port from the port file there. It throws if no msmdsrv
    /// is running or none matches.
    /// </summary>
    internal string BuildLocalConnectionString(string name)
    {
        var processes = Process.GetProcessesByName("msmdsrv");
        if (processes is null || processes.Count() == 0)
        {
            throw new Exception("Power BI Desktop is not running. Did you open the file?");
        }

        // The msmdsrv process is started by Power BI Desktop, whose window title names the open file.
        string parentName = $"{name} - Power BI Desktop";

        var process = processes
            // Find msmdsrv with correct parent (i.e. connected to selected pbit file in PowerBI).
            .FirstOrDefault(p => (new string[] { name.ToLower(), parentName.ToLower() })
            .Contains(p.GetParent().MainWindowTitle.ToLower()));

        if (process is null)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var p in processes)
            {
                // Use the main window title to get the name of the .pbit items currently open.
                sb.AppendFormat("'{0}', ", p.GetParent().MainWindowTitle);
            }
            // Strips the trailing ", " of the last appended entry.
            sb = sb.Remove(sb.Length - 2, 2);

            throw new Exception($"Did you open {name} file? No window with title {name} found. Open files: {sb}.");
        }

        // With PowerBI exe file we can locate the corresponding msmdsrv process, i.e the connection point to the data.
        string commandLine = process.GetCommandLine();

        // The command line contains the path to the work folder.
        string workspace = GetWorkspace(commandLine);

        // Port: Usual location for the port text file, can vary per PowerBI version.
        int port = GetPort($"{workspace}\\msmdsrv.port.txt");

        // Prepare connection string with msmdsrv data source, but we need the Catalog / database name.
        string connectionString = $"Data Source=localhost:{port};";
        // This opens one extra short-lived connection to read the catalog name before the real
        // connections are made.
        string catalogName = GetCatalogName(connectionString);

        connectionString += "Initial catalog=" + catalogName;

        return connectionString;
    }

    // Return the first catalog name, which is the database name.
    private static string GetCatalogName(string connectionString)
    {
        // Only the first catalog row is used; an empty result throws.
        using (var conn = new AdomdConnection(connectionString))
        {
            conn.Open();

            using (AdomdCommand cmd = new AdomdCommand())
            {
                cmd.Connection = conn;

                /* This works from a PBIX or PBIT file opened in PowerBI, approx. 2024. */
                cmd.CommandText = "SELECT * FROM $system.DBSCHEMA_CATALOGS";

                AdomdDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    return (string)reader["CATALOG_NAME"];
                }

                throw new Exception("Catalog for PBIRS file not found.");
            }
        }
    }

    private string GetWorkspace(string cmdLine)
    {
        logger.Debug("cmdLine: {cmdLine}", cmdLine);
        // -s is not consistent, it may also be --s.
        Regex rx = new Regex("-s\\s\"(?<path>.*)\"");

        MatchCollection matches = rx.Matches(cmdLine);

        // With no -s argument the workspace is unknown, so there is no port file to read.
        if (matches.Count == 0)
            throw new ArgumentException();

        return matches[0].Groups["path"].Captures[0].Value;
    }

    private static int GetPort(string portFile)
    {
        // Without .pbix / .pbit file we do not know name of port file.
        ArgumentNullException.ThrowIfNull(portFile);

        // The port file is read as UTF-16 text; anything that is not a plain integer throws a
        // FormatException.
        return int.Parse(File.ReadAllText(portFile, Encoding.Unicode));
    }


    public override void InitializeProvider(IConnectionManager connectionManager)
    {
    }
}
