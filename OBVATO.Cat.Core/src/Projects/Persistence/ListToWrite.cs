using OBVATO.Cat.Core.Projects.Lists;

namespace OBVATO.Cat.Core.Projects.Persistence;

/// <summary>
/// One editable list and the file it is written to.
/// </summary>
internal record ListToWrite(WritableFormat Format, string FilePath, IProjectList ProjectList);
