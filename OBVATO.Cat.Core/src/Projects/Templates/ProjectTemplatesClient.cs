/*
 * Talks to the template service through an injected HttpClient and blocks on each asynchronous
 * call to return synchronous results. The relative request paths depend on the client's base
 * address.
 */
using OBVATO.Cat.Core.Exceptions;
using System.Net.Http.Json;
using System.Text.Json;

namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectTemplatesClient : IProjectTemplatesClient
{
    /// <summary>
    /// Web defaults make property names camelCase and matching case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ProjectTemplatesClient(HttpClient http)
    {
        _http = http;
    }

    public IEnumerable<ProjectTemplate> GetProjectTemplates()
    {
        // A null response body yields an empty sequence instead of null.
        return _http.GetFromJsonAsync<ProjectTemplatesResponse>("api/project-templates", Json).GetAwaiter().GetResult()?.Templates
               ?? Array.Empty<ProjectTemplate>();
    }

    public byte[] GetProjectTemplate(string templateCode)
    {
        using HttpResponseMessage response = _http.GetAsync("api/project-templates/" + templateCode).GetAwaiter().GetResult();

        // Only the status code is checked; for a successful response the body is returned as the
        // raw zip bytes.
        if (!response.IsSuccessStatusCode)
        {
            throw new CatException("Failed to retrieve zip file for template " + templateCode + ".");
        }

        return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }
}
