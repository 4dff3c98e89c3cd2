/*
 * Registers the project services with Autofac. The two project providers are keyed by
 * ProjectProviderType, so they are resolved by key and not as a plain IProjectProvider. A type
 * without SingleInstance gets a new instance on each resolve. The path resolver, provider
 * discoverer, provider catalog, event aggregator and output connection provider are each built
 * once per container and shared by every consumer.
 */
using Autofac;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Instance.CatCatalog;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Projects.Loaders;
using OBVATO.Cat.Core.Projects.Persistence;
using OBVATO.Cat.Core.Projects.Providers;
using OBVATO.Cat.Core.Projects.Providers.Yaml;
using OBVATO.Cat.Core.Projects.Templates;

namespace OBVATO.Cat.Core.Projects;

public class ProjectsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // YAML projects and empty projects use separate provider types, and a consumer chooses one
        // through its ProjectProviderType key.
        builder.RegisterType<YamlProjectProvider>()
            .Keyed<IProjectProvider>(ProjectProviderType.YamlFileProjectProvider);

        builder.RegisterType<EmptyProjectProvider>()
            .Keyed<IProjectProvider>(ProjectProviderType.EmptyProjectProvider);

        builder.RegisterType<DataSourceLoader>()
            .As<IDataSourceLoader>();

        builder.RegisterType<TestLoader>()
            .As<ITestLoader>();

        builder.RegisterType<QueryLoader>()
            .As<IQueryLoader>();

        builder.RegisterType<TestGenerator>()
            .As<ITestGenerator>();

        // As a single instance, the resolver keeps the one logger it got when it was first built.
        builder.RegisterType<ProjectPathResolver>()
            .As<IProjectPathResolver>()
            .SingleInstance();
        
        builder.RegisterType<ProjectFileParser>()
            .As<IProjectFileParser>();

        builder.RegisterType<ProjectSaver>()
            .As<IProjectSaver>();

        // Saving writes the project file and its editable YAML lists.
        builder.RegisterType<ListsSaver>()
            .As<IListsSaver>();
        builder.RegisterType<ProjectFileToYamlSerializer>()
            .As<IProjectFileToYamlSerializer>();
        builder.RegisterType<ProjectListToYamlSerializer>()
            .As<IProjectListToYamlSerializer>();
        builder.RegisterType<SettingsToYamlSerializer>()
            .As<ISettingsToYamlSerializer>();

        // Providers are found once, by their naming convention, and built by the factory from
        // the container's scope.
        builder.RegisterType<ProvidersDiscoverer>()
            .As<IProvidersDiscoverer>()
            .SingleInstance();
        builder.RegisterType<CatProviderCatalog>()
            .As<ICatProviderCatalog>()
            .SingleInstance();
        // The factory is built per resolve, unlike the discoverer and catalog it works alongside.
        builder.RegisterType<ProviderFactory>()
            .As<IProviderFactory>();
        builder.RegisterType<CommandExecutor>()
            .As<ICommandExecutor>();

        // One aggregator, so every publisher reaches every subscriber.
        builder.RegisterType<EventAggregator>()
            .As<IEventAggregator>()
            .SingleInstance();
        
        builder.RegisterType<ProjectDefaultsSetter>()
            .As<IProjectDefaultsSetter>();

        // All resolvers share one connection provider for the container's lifetime.
        builder.RegisterType<OutputDetailsConnectionProvider>()
            .As<IOutputDetailsConnectionProvider>()
            .SingleInstance();
    }
}
