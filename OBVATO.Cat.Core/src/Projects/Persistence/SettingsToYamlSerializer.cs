using System.Text;
using OBVATO.Cat.Core.Providers;
using YamlDotNet.Serialization;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    /// <summary>
    /// Writes a settings row as one YAML list item ("- Key: value"), its keys in row order. YamlDotNet
    /// quotes or blocks the values that need it, so any text reads back as written. Keys without a
    /// value are left out.
    /// </summary>
    public class SettingsToYamlSerializer : ISettingsToYamlSerializer
    {
        private static readonly ISerializer Serializer = new SerializerBuilder().Build();

        public void SerializeSettings(StringBuilder sb, Row settings, int indentationSpaceCount)
        {
            var item = new Dictionary<string, object>();
            foreach (var (key, value) in settings)
            {
                if (value != null && value is not DBNull)
                {
                    item[key] = value;
                }
            }

            string indentation = new(' ', indentationSpaceCount);
            string yaml = Serializer.Serialize(new[] { item });
            foreach (string line in yaml.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
            {
                sb.Append(indentation).AppendLine(line);
            }
        }
    }
}
