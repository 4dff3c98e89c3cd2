/*
 * Returns default values as a dictionary from string to string.
 */
namespace OBVATO.Cat.Core.Projects.Persistence;

public interface IDefaultValuesProvider
{
    Dictionary<string, string> GetDefaultValues();
}
