namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// The session whose invocation context the instance report describes.
/// </summary>
internal class GetCatInstanceCommandParameters : CatCommandParameters
{
    public required ICatSession CatSession { get; init; }
}
