/*
 * Output destination options from a parsed project, each optional and null by default.
 */
namespace OBVATO.Cat.Core.Projects.ParsedObjects;



public record Output(string? File = null,
                     string? Format = null,
                     string? Database = null,
                     string? Table = null,
                     string? Procedure = null,
                     string? Path = null)
{
    
}
