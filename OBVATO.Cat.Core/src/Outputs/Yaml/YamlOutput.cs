/*
 * Writes a test execution summary to a YAML file once a run ends: the constructor fixes the target
 * path and Complete serializes the summary and writes it there.
 */
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using Serilog;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace OBVATO.Cat.Core.Outputs.Yaml
{
    public class YamlOutput : FileOutput
    {
        public string FilePath { get; private set; }
        public override string DefaultExtension => ".yaml";

        public YamlOutput(IPathResolver pathResolver, string file, ILogger logger) : base(pathResolver, logger)
        {
            // The path is resolved and its directory created at construction, so Complete can
            // write without checking that the folder exists.
            FilePath = ResolvePathAndCreateDirectory(file);
        }

        public override void Complete(TestExecutionSummary summary)
        {
            var yaml = GetYaml(summary);
            // WriteAllText replaces any existing file at this path.
            File.WriteAllText(FilePath, yaml, Utf8WithoutByteOrderMark);
        }

        /// <summary>
        /// Both are no-ops because nothing is collected during the run; all output comes from the
        /// summary passed to Complete.
        /// </summary>
        public override void CreateWorkers(int numberOfThreads, string projectName) { }
        public override void Initialize() { }

        private static string GetYaml(TestExecutionSummary summary)
        {
            // Camel casing lowers the first letter of each property name in the YAML keys, so a
            // property named FilePath becomes filePath.
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            return serializer.Serialize(summary);
        }
    }
}
