/*
 * Serves rows written directly in the settings' Query text instead of reading an external source.
 * InitializeProtected parses that text with EnteredDataReader, keeps the rows and adds one column
 * per field. ReadProtected then copies the stored rows one by one into CurrentData, so it depends
 * on initialization having run first.
 */
using OBVATO.Cat.Core.Projects;
using Serilog;

namespace OBVATO.Cat.Core.Providers.EnteredData.v1
{
    public class EnteredDataProvider : Provider
    {
        /// <summary>
        /// Index of the next row to hand out; it only ever moves forward.
        /// </summary>
        private int position;
        private List<object[]> rows = [];

        public EnteredDataProvider(ProviderSettings providerSettings, string context, ILogger logger) : base(providerSettings, context, logger)
        {
        }
        public override string? ProbeQuery => null;

        protected override string TestProtected() => "EnteredData is built in. There is nothing to connect to.";

        protected override void InitializeProtected()
        {
            var (fields, colTypes, rows) = EnteredDataReader.Read(Settings.Query);
            this.rows = rows;

            for (var i = 0; i < fields.Length; i++)
            {
                Columns.Add(new Column(fields[i], colTypes[i]));
            }
        }

        protected override bool ReadProtected()
        {
            // Once every row has been read, this and all later calls return false.
            if (position >= rows.Count)
            {
                return false;
            }
            // Copies into the existing CurrentData buffer starting at index 0.
            rows[position].CopyTo(CurrentData, 0);
            position++;
            return true;
        }

        public override void Destroy()
        {
        }
    }
}
