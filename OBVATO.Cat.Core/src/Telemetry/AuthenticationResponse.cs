/*
 * Holds an authentication reply deserialized from JSON, with each property bound to its camel-case
 * key by JsonPropertyName: a token plus current and minimum supported version strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace OBVATO.Cat.Core.Telemetry
{
    public class AuthenticationResponse
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("currentCatVersion")]
        public string? CurrentCatVersion { get; set; }

        /// <summary>
        /// A property stays null when its key is absent.
        /// </summary>
        [JsonPropertyName("minimumSupportedCatVersion")]
        public string? MinimumSupportedCatVersion { get; set; }
    }

}
