/*
 * Holds a service URL and security token, and hands out a new CatRestClient built from them on
 * each GetCatRestClient call.
 */
namespace OBVATO.Cat.Core.Services;

public class CatRestClientFactory : ICatRestClientFactory
{
    private readonly string securityToken;

    public CatRestClientFactory(string serviceUrl, string securityToken)
    {
        ServiceUrl = serviceUrl;
        this.securityToken = securityToken;
    }

    public string ServiceUrl { get; }

    public CatRestClient GetCatRestClient()
    {
        return new CatRestClient(ServiceUrl, securityToken);
    }
}
