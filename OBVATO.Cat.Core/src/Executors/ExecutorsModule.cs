/*
 * Autofac module that registers the executor services, the per-thread data source initializers and
 * the helpers used to filter tests and consolidate tags. Registrations without SingleInstance use
 * Autofac's default of a new instance per resolve.
 */
using Autofac;
using OBVATO.Cat.Core.Executors.Initializers;

namespace OBVATO.Cat.Core.Executors;

public class ExecutorsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // The named parameters supply null for constructor arguments called test, dataSources or
        // context, so the container does not try to resolve them.
        builder.RegisterType<TestExecutor>()
            .As<ITestExecutor>()
            .WithParameter("test", null)
            .WithParameter("dataSources", null) // pipeline dependency
            .WithParameter("context", null);

        // SingleInstance means one TestsExecutor is shared by everything resolved from this
        // container.
        builder.RegisterType<TestsExecutor>()
            .As<ITestsExecutor>()
            .WithParameter("tests", null)
            .WithParameter("dataSources", null) // pipeline dependency
            .SingleInstance();


        // PER THREAD TYPES =============
        builder.RegisterType<DataSourceInitializer>()
            .As<IDataSourceInitializer>();

        builder.RegisterType<DataSourceInitializerProvider>()
            .As<IDataSourceInitializerProvider>();

        builder.RegisterType<DuckDBLoader>()
            .As<IDuckDBLoader>();

        // The initializers DataSourceInitializerProvider resolves by their own type.
        builder.RegisterType<SqlServerInitializer>().AsSelf();
        // Each initializer is registered only as its own concrete type and not as an interface, so
        // it must be resolved by that type.
        builder.RegisterType<SqlServer2Initializer>().AsSelf();
        builder.RegisterType<DaxInitializer>().AsSelf();
        builder.RegisterType<PowerBI2Initializer>().AsSelf();
        builder.RegisterType<DuckDbInitializer>().AsSelf();
        builder.RegisterType<OracleInitializer>().AsSelf();
        builder.RegisterType<PostgresInitializer>().AsSelf();
        builder.RegisterType<SnowflakeInitializer>().AsSelf();


        // Resolving the factory also supplies the initializer provider, expectation factory and
        // event aggregator that every thread it builds will share.
        builder.RegisterType<ExecutionThreadFactory>()
            .As<IExecutionThreadFactory>();
        
        builder.RegisterType<TagsConsolidator>()
            .AsSelf();
        builder.RegisterType<TestsFilter>()
            .AsSelf();
    }
}
