/*
 * Returns an initializer instance for the given initializer Type.
 */
namespace OBVATO.Cat.Core.Executors.Initializers;

public interface IDataSourceInitializerProvider
{
    AbstractDatasourceInitializer GetDataSourceInitializer(Type initializerType);
}
