/*
 * Appends a settings Row as YAML to a StringBuilder, indented by a given number of spaces.
 */
using OBVATO.Cat.Core.Providers;
using System.Text;

namespace OBVATO.Cat.Core.Projects.Persistence
{
    public interface ISettingsToYamlSerializer
    {
        void SerializeSettings(StringBuilder sb, Row settings, int indentationSpaceCount);
    }
}
