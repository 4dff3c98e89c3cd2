namespace OBVATO.Cat.Core.DuckDbLoaderExcel
{
    public class DuckDbExcelLoaderSettings
    {
        /// <summary>
        /// When false, columns are named Field1, Field2 and so on from the first data row.
        /// </summary>
        public bool Headers { get; set; } = true;

        public string DefaultSchema { get; set; } = "main";
        public int BatchSize { get; set; } = 10_000;

        /// <summary>
        /// Keeps every column VARCHAR and skips the type conversion that runs after a sheet is
        /// loaded.
        /// </summary>
        public bool AllVarchars { get; set; } = false;

        public bool NormalizeColumnNames { get; set; } = false;// if true, column names will be created in lowercase and special characters and spaces replace by underscore (_)
        public bool NormalizeTableNames { get; set; } = false;// if true, table names will be created in lowercase and special characters and spaces replace by underscore (_)
    }
}
