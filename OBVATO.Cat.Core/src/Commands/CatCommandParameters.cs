/*
 * Empty base type from which every command's parameters derive.
 */
namespace OBVATO.Cat.Core.Commands;

internal abstract class CatCommandParameters
{
    
}
