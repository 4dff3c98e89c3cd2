/*
 * Supplies the connection string used for output details.
 */
namespace OBVATO.Cat.Core.Projects
{
    public interface IOutputDetailsConnectionProvider
    {
        string GetConnectionString();
    }
}
