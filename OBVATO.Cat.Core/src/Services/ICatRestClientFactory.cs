/*
 * Contract for a factory that exposes its service URL and creates a CatRestClient.
 */
namespace OBVATO.Cat.Core.Services;

public interface ICatRestClientFactory
{
    string ServiceUrl { get; }

    CatRestClient GetCatRestClient();
}
