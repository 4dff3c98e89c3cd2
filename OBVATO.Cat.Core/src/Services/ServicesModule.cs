/*
 * Autofac module that registers ICatRestClient as a CatRestClient pointed at the default CAT
 * server URL and created without a token.
 */
using Autofac;

namespace OBVATO.Cat.Core.Services
{
    public class ServicesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            DefaultsProvider defaultsProvider = new();

            // Rest client for CAT Server
            builder.Register(rc => new CatRestClient(defaultsProvider.CatServerUrl))
                   .As<ICatRestClient>();
        }
    }
}
