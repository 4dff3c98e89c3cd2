/*
 * Resolves an initializer by its runtime type from a child Autofac lifetime scope that ends on
 * return; the cast throws for unrelated types.
 */
using Autofac;

namespace OBVATO.Cat.Core.Executors.Initializers;

public class DataSourceInitializerProvider : IDataSourceInitializerProvider
{
	private ILifetimeScope lifetimeScope;

	public DataSourceInitializerProvider(ILifetimeScope lifetimeScope)
	{
		this.lifetimeScope = lifetimeScope;
	}

    public AbstractDatasourceInitializer GetDataSourceInitializer(Type initializerType)
	{
		using(var scope = lifetimeScope.BeginLifetimeScope())
		{
			return (AbstractDatasourceInitializer)scope.Resolve(initializerType);
		}
	}
}
