/*
 * Wires the auth services into an Autofac container, every one as a single instance, so the token
 * stores, auth context and token providers are shared across the process. One keyed HttpClient is
 * built around a CatAuthHandler that wraps a plain HttpClientHandler. The portal auth client and
 * the checks client both resolve that same client, so they share its token attaching and its
 * single refresh lock.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Autofac;

namespace OBVATO.Cat.Core.Auth;

public class AuthModule : Module
{
    /// <summary>
    /// Both portal clients below resolve the HttpClient by this exact key to get the client built
    /// with the auth handler.
    /// </summary>
    private const string AuthenticatedPortalHttpClient = "authenticated-portal";

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PortalAuthContext>().AsSelf().SingleInstance();
        builder.RegisterType<InMemoryTokenStore>().As<ITokenStore>().SingleInstance();
        builder.RegisterType<TokenFileStore>().As<ITokenFileStore>().SingleInstance();
        builder.RegisterType<PortalTokenProvider>().As<IPatTokenProvider>().SingleInstance();
        // Runs once because of SingleInstance; the portal URL from the defaults provider becomes
        // the handler's base address for its refresh call.
        builder.Register(componentContext =>
                {
                    var defaultsProvider = componentContext.Resolve<IDefaultsProvider>();
                    var handler = new CatAuthHandler(
                        componentContext.Resolve<ITokenStore>(),
                        componentContext.Resolve<IPatTokenProvider>(),
                        componentContext.Resolve<PortalAuthContext>(),
                        new Uri(defaultsProvider.CatPortalUrl))
                    {
                        InnerHandler = new HttpClientHandler()
                    };
                    return PortalHttpClientFactory.Create(defaultsProvider, handler);
                })
            .Keyed<HttpClient>(AuthenticatedPortalHttpClient)
            .SingleInstance();
        // Shares the keyed client, and with it the same handler, token store and refresh lock,
        // with the checks client below.
        builder.Register(componentContext => new PortalAuthClient(
                componentContext.ResolveKeyed<HttpClient>(AuthenticatedPortalHttpClient),
                componentContext.Resolve<PortalAuthContext>(),
                componentContext.Resolve<IDefaultsProvider>(),
                componentContext.Resolve<IPatTokenProvider>()))
            .As<IPortalAuthClient>()
            .SingleInstance();
        builder.Register(componentContext => new PortalChecksClient(
                componentContext.ResolveKeyed<HttpClient>(AuthenticatedPortalHttpClient),
                componentContext.Resolve<PortalAuthContext>(),
                componentContext.Resolve<IDefaultsProvider>(),
                componentContext.Resolve<TimeProvider>(),
                componentContext.Resolve<IPatTokenProvider>()))
            .As<IPortalChecksClient>()
            .SingleInstance();
        builder.RegisterType<PlanAssertionParser>().AsSelf().SingleInstance();
        builder.RegisterType<AuthCacheStore>().As<IAuthCacheStore>().SingleInstance();
    }
}
