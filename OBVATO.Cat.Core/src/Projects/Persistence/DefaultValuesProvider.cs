/*
 * Supplies a fixed set of default project settings, with every name and value stored as a string
 * in one static dictionary that is built once and returned on each call.
 */
namespace OBVATO.Cat.Core.Projects.Persistence;

public class DefaultValuesProvider : IDefaultValuesProvider
{
    public Dictionary<string, string> GetDefaultValues()
    {
        return _defaultValues;
    }
    
    /// <summary>
    /// Numbers and flags are kept as text, such as "25" and "False". The key "Sort Data" contains a
    /// space.
    /// </summary>
    private static readonly Dictionary<string, string> _defaultValues = new Dictionary<string, string>()
    {
        { "Tolerance", "0" },
        { "ToleranceMode", "Absolute" },
        { "LogNumberOfErrors", "False" },
            { "Timeout", "0" },
            { "MaximumErrorsLogged", "1" },
            { "MaximumSampleColumnLength", "25" },
            { "Threads", "1" },
            { "Sort Data", "False" },
    };
}
