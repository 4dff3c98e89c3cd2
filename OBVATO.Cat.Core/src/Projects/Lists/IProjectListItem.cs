/*
 * A list item exposes only its settings Row.
 */
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Projects.Lists;

public interface IProjectListItem
{
    Row Settings { get; }
}
