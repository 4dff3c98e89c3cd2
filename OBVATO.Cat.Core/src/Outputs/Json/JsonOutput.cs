/*
 * Serializes the whole TestExecutionSummary to indented, camelCase JSON and writes it to the file
 * path resolved in the constructor, replacing any existing file.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;
using System.Text.Json;
using System.IO;

namespace OBVATO.Cat.Core.Outputs.Json
{
    public class JsonOutput : FileOutput
    {
        public string FilePath { get; private set; }

        public override string DefaultExtension => ".json";
        public JsonOutput(IPathResolver pathResolver, string file, ILogger logger) : base(pathResolver, logger)
        {
            FilePath = ResolvePathAndCreateDirectory(file);
        }

        public override void Complete(TestExecutionSummary summary)
        {
            string json = GetJson(summary);
            File.WriteAllText(FilePath, json, Utf8WithoutByteOrderMark);
        }

        //Not required
        public override void CreateWorkers(int numberOfThreads, string projectName)
        {
            //Noop - file based outputs don't create workers.
        }

        //Not required
        public override void Initialize()
        {
            //Noop - not required for file based output.
        }

        /// <summary>
        /// The runtime type obj.GetType() is passed to the serializer, so properties of derived
        /// types are included, not only those of object.
        /// </summary>
        static string GetJson(object obj)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };

            using var stream = new MemoryStream();
            JsonSerializer.Serialize(stream, obj, obj.GetType(), options);
            // The stream must be rewound after serializing, otherwise the reader starts at the end
            // of the stream and returns an empty string.
            stream.Position = 0;

            using var streamReader = new StreamReader(stream);
            return streamReader.ReadToEnd();
        }
    }
}
