/*
 * Registers the template services with Autofac. The manager and the HTTP client are single
 * instances, so the manager's constructor, which syncs bundled templates, runs once per container.
 * The other types get a new instance on each resolve.
 */
using Autofac;

namespace OBVATO.Cat.Core.Projects.Templates;

public class ProjectTemplatesModule : Module
{

    protected override void Load(ContainerBuilder builder)
    {
        //Project content initializer 
        builder.RegisterType<ProjectContentInitializer>().As<IProjectContentInitializer>();

        //Project initializer 
        builder.RegisterType<ProjectInitializer>().As<IProjectInitializer>();

        //Temaplates manager 
        builder.RegisterType<ProjectTemplatesManager>().As<IProjectTemplatesManager>().AsSelf().SingleInstance();

        builder.RegisterType<TemplateDownloader>().As<ITemplateDownloader>();

        builder.RegisterType<BundledTemplatesLocator>().AsSelf();
        builder.Register(componentContext =>
            {
                var defaultsProvider = componentContext.Resolve<IDefaultsProvider>();
                // The client's HttpClient is built from the defaults provider's settings.
                return new ProjectTemplatesClient(PortalHttpClientFactory.Create(defaultsProvider));
            })
            .As<IProjectTemplatesClient>()
            .SingleInstance();
    }
}
