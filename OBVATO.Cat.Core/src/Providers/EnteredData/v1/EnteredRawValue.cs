namespace OBVATO.Cat.Core.Providers.EnteredData.v1;

/// <summary>
/// A value written back out exactly as its text, rather than formatted and quoted according
/// to its type.
/// </summary>
/// <remarks>
/// <see cref="EnteredDataWriter.FormatValue"/> gives back its text as it stands, and a row
/// written by <see cref="EnteredDataWriter.Write(IReadOnlyList{String}, IReadOnlyList{Object[]})"/>
/// holds that text with no quote added.
/// </remarks>
public sealed record EnteredRawValue(String Text);
