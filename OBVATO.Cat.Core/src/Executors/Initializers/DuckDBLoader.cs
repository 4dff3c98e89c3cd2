using DuckDB.NET.Data;

using OBVATO.Cat.Core.DuckDbLoaderExcel;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using OBVATO.Cat.Core.Utils.Synonyms;

using Serilog;

namespace OBVATO.Cat.Core.Executors.Initializers
{
    /// <summary>
    /// A class that loads Excel into DuckDB.
    /// </summary>
    public class DuckDBLoader : IDuckDBLoader
    {
        private readonly IPathResolver pathResolver;
        private readonly ILogger logger;
        private readonly DuckDBConnection connection;

        /// <summary>
        /// DuckDB connection.
        /// </summary>
        public DuckDBConnection Connection
        {
            get => connection;
        }

        /// <summary>
        /// Construct a new instance of <see cref="DuckDBLoader"/>.
        /// </summary>
        /// <param name="pathResolver">File path resolver.</param>
        /// <param name="logger">Log with this instance of the logger.</param>
        public DuckDBLoader(IPathResolver pathResolver, ILogger logger)
            : this(pathResolver, logger, new DuckDBConnection("DataSource=:memory:"))
        {
        }

        /// <summary>
        /// Construct a new instance of <see cref="DuckDBLoader"/>.
        /// </summary>
        /// <param name="pathResolver">File path resolver.</param>
        /// <param name="logger">Log with this instance of the logger.</param>
        /// <param name="connection">Open connection to the in-memory DuckDB database.</param>
        public DuckDBLoader(IPathResolver pathResolver, ILogger logger, DuckDBConnection connection)
        {
            this.pathResolver = pathResolver;
            this.logger = logger;
            this.connection = connection;
            this.initialize();
        }

        private void initialize()
        {
            this.logger.Debug("DuckDBLoader initialized, opening connection to the in-memory database.");

            // Otherwise its get weird on second "initialize".
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }
        }

        private string resolveAndVerifyFilePath(string filePath)
        {
            var resolvedFilePath = DuckDbSourceFiles.ResolveExcelPath(filePath, pathResolver);

            if (!File.Exists(resolvedFilePath))
            {
                logger.Error("The file does not exist: {filePath}\nIt was resolved to: {resolvedFilePath}",
                    filePath, resolvedFilePath);

                throw new Exception($"The file does not exist: {filePath}\nIt was resolved to: {resolvedFilePath}");
            }

            return resolvedFilePath;
        }

        /// <summary>
        /// Load Excel into DuckDB.
        /// </summary>
        /// <param name="filePath">Excel file. Either relative or full path.</param>
        /// <param name="schemaName">DuckDB schema name.</param>
        /// <param name="sheetNames">Sheets in the Excel file. Defaults to 'all sheets in the Excel file'.</param>
        /// <param name="headers">
        /// If true, the first row of the data region will be used as column identifiers.
        /// Otherwise column identifiers are generated as A,B,C etc.
        /// </param>
        /// <param name="normalizeColumnNames">Replace special characters in column (header) names.</param>
        /// <param name="normalizeTableNames">Replace special characters in table (sheet) names.</param>
        /// <param name="allVarchars">If true, all values in a sheet will be loaded as string.</param>
        public void LoadExcelSheet(string filePath, string schemaName, IEnumerable<string>? sheetNames = null,
            bool headers = true, bool normalizeColumnNames = false, bool normalizeTableNames = false, bool allVarchars = false)
        {
            // Fails before any settings or loader are built, so a missing file never creates an
            // empty schema.
            var resolvedFilePath = resolveAndVerifyFilePath(filePath);

            var settings = new DuckDbExcelLoaderSettings()
            {
                DefaultSchema = schemaName,
                Headers = headers,
                NormalizeColumnNames = normalizeColumnNames,
                NormalizeTableNames = normalizeTableNames,
                AllVarchars = allVarchars
            };

            var loader = new DuckDbExcelLoader(connection, settings);

            loader.StartReadingSheet += (s, e) =>
                logger.Debug($"{e.SheetName} in {e.FileName} - started reading the sheet data. ");

            loader.SheetIsEmpty += (s, e) =>
                logger.Warning($"{e.SheetName} in {e.FileName} - skipping the sheet, because it is empty (not even headers).");

            loader.FinishedLoadingSheet += (s, e) =>
                logger.Information($"{e.SheetName} in {e.FileName} - finished reading, inserted {e.NumberOfDataRows} to {e.SchemaName}.{e.TableName}, time needed: {e.Duration}.");

            loader.BatchRead += (s, e) =>
                logger.Debug($"{e.SheetName} in {e.FileName} - loaded batch of {e.BatchData.Rows.Count()}");

            loader.LoadExcelToDuckDB(resolvedFilePath, sheetNames);
        }

        /// <summary>
        /// Eats CSV file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="schemaName"></param>
        /// <param name="tableName"></param>
        /// <param name="settings"> CSV reading function setting from currently used DuckDB version 1.2.2.
        /// More here: https://duckdb.org/docs/stable/data/csv/overview.html.</param>
        public void LoadCsvFile(string filePath, string schemaName, string tableName, string? settings)
        {
            var resolvedFilePath = resolveAndVerifyFilePath(filePath);

            logger.Debug("Loading table {table} to schema {schemaName}.",
                tableName, schemaName);

            var tsStart = DateTime.Now;

            // Both null and whitespace fall back to headers only, so read_csv still auto-detects
            // the other options. ReadCsvSettings only replaces null, so a whitespace value arrives
            // here.
            if (string.IsNullOrWhiteSpace(settings))
            {
                settings = "header = true";
            }

            // The settings text is inserted as raw SQL after the path literal, so it must be a
            // comma-separated list of read_csv options. CREATE TABLE has no IF NOT EXISTS, so
            // loading the same table name twice into one schema fails.
            this.ExecuteNonQuery(
 $@"    CREATE SCHEMA IF NOT EXISTS {schemaName.QuoteIdentifier()};
    CREATE TABLE {schemaName.QuoteIdentifier()}.{tableName.QuoteIdentifier()} AS SELECT * FROM read_csv({resolvedFilePath.QuoteLiteral()}, {settings});"
);
            var tsEnd = DateTime.Now;

            logger.Debug("Loaded table {table} to schea {schemaName}, it took {duration}.",
                tableName, schemaName, tsEnd - tsStart);
        }

        /// <summary>
        /// Executes non-scalar command.
        /// </summary>
        /// <param name="commandText">Self-explanatory.</param>
        public void ExecuteNonQuery(string commandText)
        {
            using var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Executes a scalar command.
        /// </summary>
        /// <param name="commandText">Self-explanatory.</param>
        /// <returns>First scalar value. Throws an exception if NULL is returned.</returns>
        /// <exception cref="Exception">Throws, if null was returned.</exception>
        public object ExecuteScalar(string commandText)
        {
            using var command = connection.CreateCommand();
            command.CommandText = commandText;
            var res = command.ExecuteScalar();

            // No row (null) or a NULL first cell (DBNull) is treated as an error, so callers never
            // receive either.
            return res is null or DBNull ? throw new Exception("Null returned from DuckkDB provider.") : res;
        }

        /// <inheritdoc />
        public void CleanUp()
        {
            // After this the loader cannot run any further commands, including the constructor's
            // connection reuse.
            connection.Dispose();
        }
    }

    /// <summary>
    /// Reading and loading configured <see cref="DataSourceDefinition"/> source files into DuckDB.
    /// </summary>
    public static class DuckDbSourceFiles
    {
        /// <summary>
        /// Is this an Excel data source?
        /// </summary>
        public static bool IsExcel(DataSourceDefinition dataSource)
        {
            // Matching ignores case, so "excel@2" also counts. Any other version string is neither
            // Excel nor CSV, and Load does nothing for it.
            return dataSource.ProviderTypeAndVersion.Equals("Excel@2", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Is this an Csv data source?
        /// </summary>
        public static bool IsCsv(DataSourceDefinition dataSource)
        {
            return dataSource.ProviderTypeAndVersion.Equals("Csv@2", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Resolve a file shortcut into a complete path.
        /// </summary>
        public static string ResolveExcelPath(string filePath, IPathResolver pathResolver)
        {
            // Rooted paths skip the resolver entirely, so only relative paths depend on the
            // resolver's rules.
            if (Path.IsPathRooted(filePath))
            {
                return filePath;
            }

            return pathResolver.Resolve(filePath);
        }

        /// <summary>
        /// Reads the Excel options, with Headers defaulting to true and the three normalisation
        /// flags to false. It throws when the connection string is missing.
        /// </summary>
        public static ExcelLoadSettings ReadExcelSettings(DataSourceDefinition dataSource)
        {
            string? sheets = dataSource.Settings.GetOptionalValue<string>(new SynonymSet(["Sheets"]));

            bool headers = dataSource.Settings.GetOptionalValue<bool>(new SynonymSet(["Headers"]),
                true);

            bool normalizeColumnNames = dataSource.Settings.GetOptionalValue<bool>(new SynonymSet(["Normalize Column Names"]),
                false);

            bool normalizeTableNames = dataSource.Settings.GetOptionalValue<bool>(new SynonymSet(["Normalize Table Names"]),
                false);

            bool allVarchars = dataSource.Settings.GetOptionalValue<bool>(new SynonymSet(["All Varchars"]),
                false);

            // Splitting "A, ,B" gives ["A","B"]. A null Sheets value gives null SheetNames, which
            // means all sheets are loaded.
            var sheetNames = sheets?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            // The raw Sheets text is kept alongside the split names, so the fingerprint tracks the
            // setting exactly as written.
            return new ExcelLoadSettings(FilePath: dataSource.ConnectionString ?? throw new Exception($"Missing connection string for data source {dataSource.Name}."),
                Sheets: sheets,
                SheetNames: sheetNames,
                Headers: headers, NormalizeColumnNames: normalizeColumnNames, NormalizeTableNames: normalizeTableNames,
                AllVarchars: allVarchars);
        }

        /// <summary>
        /// The CSV file pattern comes from the connection string setting. The Settings value is
        /// passed to read_csv unchanged.
        /// </summary>
        public static CsvLoadSettings ReadCsvSettings(DataSourceDefinition dataSource)
        {
            var settings = dataSource.Settings.GetOptionalValue<string>(new SynonymSet(["Settings"]));
            var filePattern = dataSource.Settings.GetOptionalValue<string>(CatSynonym.ConnectionString);

            // Only null is replaced here, while an empty or whitespace value is left for
            // LoadCsvFile to replace with "header = true".
            if (settings == null)
            {
                settings = "auto_detect = true";
            }

            if (string.IsNullOrWhiteSpace(filePattern))
            {
                filePattern = "*.csv";
            }

            return new CsvLoadSettings(FilePattern: filePattern, Settings: settings);
        }

        /// <summary>
        /// Resolves a list of csv files based on a filepath pattern.
        /// Pattern can contain asteriks.
        /// </summary>
        public static List<string> ResolveCsvFiles(string filePattern, IPathResolver pathResolver)
        {
            // A comma always separates patterns, so a single path that contains a comma cannot be
            // given. Each entry may be wrapped in double quotes.
            var patterns = filePattern.Split(',');

            for (var i = 0; i < patterns.Length; i++)
            {
                var pattern = patterns[i].Trim();

                // Strips the leading and trailing quotes separately, so "a.csv", a.csv" and "a.csv
                // all become a.csv.
                if (pattern.StartsWith('\"'))
                {
                    pattern = pattern[1..];
                }

                if (pattern.EndsWith('\"'))
                {
                    pattern = pattern[0..^1];
                }

                patterns[i] = pattern;
            }

            var filePaths = new List<string>();

            foreach (var pattern in patterns)
            {
                string? resolvedPattern = null;

                // Relative patterns are based on the resolver's global working directory, falling
                // back to the process directory. This differs from ResolveExcelPath, which calls
                // Resolve.
                if (!Path.IsPathRooted(pattern))
                {
                    resolvedPattern = Path.GetFullPath(pattern, pathResolver.GetGlobalWorkingDirectory() ?? Environment.CurrentDirectory);
                }

                // Wildcards are only honoured in the file-name part, because Directory.GetFiles
                // takes the folder literally and throws if that folder does not exist.
                var folder = Path.GetDirectoryName(resolvedPattern ?? pattern) ?? "";
                var localPattern = Path.GetFileName(resolvedPattern ?? pattern ?? "");

                var files = Directory.GetFiles(folder, localPattern);

                foreach (var file in files)
                {
                    var fullPath = Path.GetFullPath(file);

                    // Removes duplicates across overlapping patterns while keeping first-seen
                    // order, so "*.csv,a.csv" lists a.csv once.
                    if (!filePaths.Contains(fullPath))
                    {
                        filePaths.Add(fullPath);
                    }
                }
            }

            return filePaths;
        }

        public static string SchemaName(DataSourceDefinition dataSource)
        {
            // The trimmed source name is the schema, so two sources whose names differ only by
            // surrounding spaces share one schema.
            return dataSource.Name.Trim();
        }

        /// <summary>
        /// Loads a configured source into the loader, using the appropriate method.
        /// </summary>
        public static void Load(DataSourceDefinition dataSource, IDuckDBLoader duckDBLoader, IPathResolver pathResolver, ILogger logger)
        {
            // Excel.
            if (IsExcel(dataSource))
            {
                var settings = ReadExcelSettings(dataSource);

                duckDBLoader.LoadExcelSheet(
                    filePath: settings.FilePath,
                    schemaName: SchemaName(dataSource),
                    sheetNames: settings.SheetNames,
                    headers: settings.Headers,
                    normalizeColumnNames: settings.NormalizeColumnNames,
                    normalizeTableNames: settings.NormalizeTableNames,
                    allVarchars: settings.AllVarchars);
            }

            // CSV.
            if (IsCsv(dataSource))
            {
                var settings = ReadCsvSettings(dataSource);

                var files = ResolveCsvFiles(settings.FilePattern, pathResolver);

                // Each file becomes a table named after its file name without extension, so x.csv
                // in two matched folders collides on the second CREATE TABLE.
                foreach (var file in files)
                {
                    logger.Information("Loading CSV file: {fileName}", file);

                    duckDBLoader.LoadCsvFile(file, SchemaName(dataSource),
                        Path.GetFileNameWithoutExtension(file), settings.Settings);
                }
            }
        }

        /// <summary>
        /// Builds a <see cref="SourceFingerprint"/> capturing every input that determines what
        /// is imported from this data source: the provider/version, the load settings,
        /// and the content of the source file(s).
        /// </summary>
        public static SourceFingerprint Fingerprint(DataSourceDefinition dataSource, IPathResolver pathResolver)
        {
            // The provider is lower-cased, so a change in casing alone does not alter the
            // fingerprint.
            string providerAndVersion = dataSource.ProviderTypeAndVersion.ToLowerInvariant();

            if (IsExcel(dataSource))
            {
                var settings = ReadExcelSettings(dataSource);

                // Fields are joined with newlines, so headers=true gives "True" in the text.
                // Booleans format the same under any culture.
                var settingsText = string.Join('\n', providerAndVersion, settings.FilePath,
                    settings.Sheets ?? "", settings.Headers, settings.NormalizeColumnNames,
                    settings.NormalizeTableNames, settings.AllVarchars);

                string resolvedPath = ResolveExcelPath(settings.FilePath, pathResolver);

                return new SourceFingerprint(settingsText, [Stamp(resolvedPath)]);
            }

            if (IsCsv(dataSource))
            {
                var settings = ReadCsvSettings(dataSource);

                var settingsText = string.Join('\n', providerAndVersion, settings.FilePattern, settings.Settings);

                var files = ResolveCsvFiles(settings.FilePattern, pathResolver);

                // File stamps follow ResolveCsvFiles order, so reordering the patterns changes the
                // fingerprint even for the same files.
                return new SourceFingerprint(settingsText, files.Select(Stamp).ToList());
            }

            // Sources that are neither Excel nor CSV are fingerprinted by provider alone, with no
            // files.
            return new SourceFingerprint(providerAndVersion, Array.Empty<FileStamp>());
        }

        private static FileStamp Stamp(string path)
        {
            var info = new FileInfo(path);

            // A missing file is stamped with size -1 and DateTime.MinValue. The fingerprint then
            // changes when the file appears, and the call never throws.
            return info.Exists
                ? new FileStamp(path, info.Length, info.LastWriteTimeUtc)
                : new FileStamp(path, -1, DateTime.MinValue);
        }

        public sealed record ExcelLoadSettings(string FilePath, string? Sheets,
            string[]? SheetNames, bool Headers, bool NormalizeColumnNames,
            bool NormalizeTableNames, bool AllVarchars);

        public sealed record CsvLoadSettings(string FilePattern, string? Settings);
    }
}
