/*
 * Severity of a validation finding: a parsing problem, a warning or an error.
 */
namespace OBVATO.Cat.Core.Projects.Validation;

public enum Severity
{
  ParsingProblem,
  Warning,
  Error
}
