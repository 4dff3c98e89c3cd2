namespace OBVATO.Cat.Core;

/// <summary>
/// Holds the session the host created last; one per container.
/// </summary>
internal sealed class CurrentSessionAccessor : ICurrentSessionAccessor
{
    public ICatSession? Current { get; set; }
}
