/*
 * Exception type with only a parameterless constructor, carrying no message of its own.
 */
namespace OBVATO.Cat.Core;

public class XXToDoException : Exception
{
    public XXToDoException() : base()
    {
    }
}
