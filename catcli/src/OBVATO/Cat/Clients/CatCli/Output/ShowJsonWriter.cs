/*
 * Serializes any model to indented JSON with camelCase property names through one shared static
 * options instance; the relaxed encoder leaves HTML-sensitive and non-ASCII characters unescaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace OBVATO.Cat.Clients.CatCli.Output
{
    public static class ShowJsonWriter {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string Write<T>(T model) => JsonSerializer.Serialize(model, Options);
    }
}
