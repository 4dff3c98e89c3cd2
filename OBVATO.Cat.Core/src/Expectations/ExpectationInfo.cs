namespace OBVATO.Cat.Core.Expectations;

/// <summary>
/// One kind of expectation: its name (as ExpectationResolved gives it) and the parser and
/// expectation types of its folder.
/// </summary>
public record ExpectationInfo(string ExpectationName, Type ParserType, Type ExpectationType);
