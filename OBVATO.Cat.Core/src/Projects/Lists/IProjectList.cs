/*
 * Describes a named list in a project by its ID, provider, connection string, query and settings
 * Row. It also says whether the list is editable or implicit. Name and Order are the only settable
 * members.
 */
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Projects.Lists
{
    public interface IProjectList
    {
        Guid ListID { get; }

        string Name { get; set; }

        string ProviderNameAndVersion { get; }

        string ConnectionString { get; }

        string Query { get; }

        bool IsEditable { get; }

        Row Settings { get; }

        bool IsImplicit { get; }

        int Order { get; set; }

        string FullName { get; }
    }
}
