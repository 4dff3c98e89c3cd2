/*
 * Writes CSV output for the CLI: whole tables go to EnteredDataWriter.Write, and a single row is
 * joined with commas after each value passes through EnteredDataWriter.Quote.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using OBVATO.Cat.Core;
using OBVATO.Cat.Core.Providers.EnteredData.v1;

namespace OBVATO.Cat.Clients.CatCli.Output
{
    public static class CsvResultWriter {
        public static void Write(DataTable table, TextWriter writer) => EnteredDataWriter.Write(table, writer);

        public static void WriteRow(IEnumerable<string> values, TextWriter writer) =>
            writer.WriteLine(string.Join(",", values.Select(v => EnteredDataWriter.Quote(v, false))));
    }
}
