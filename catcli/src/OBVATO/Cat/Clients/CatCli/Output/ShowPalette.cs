using Spectre.Console;

namespace OBVATO.Cat.Clients.CatCli.Output;

/// <summary>
/// The colours of the show headings (a shade of blue) and of the numbers
/// (the complementary shade of red) -- used only by the show command's output,
/// and only where ANSI is enabled.
/// </summary>
public sealed class ShowPalette
{
    private const string Reset = "\u001b[0m";
    /// <summary>
    /// With empty starts, Heading and Number return text unchanged.
    /// </summary>
    public static ShowPalette None { get; } = new("", "");

    private readonly string headingStart;
    private readonly string numberStart;

    private ShowPalette(string headingStart, string numberStart)
    {
        this.headingStart = headingStart;
        this.numberStart = numberStart;
    }

    /// <summary>
    /// The shades follow the colour system of the console, as spectre does:
    /// each entry is 38 (selects the foreground colour; 48 the background),
    /// then the kind -- 5 when 256 colours are available, or 2 when real colours
    /// are available -- then the value: the shade number, or red, green, blue
    /// separated by semicolons in that order.
    /// </summary>
    public static ShowPalette For(bool ansi, ColorSystem colorSystem)
    {
        // Without ANSI or colour the palette adds no escape sequences, so redirected output stays
        // plain text.
        if (!ansi || colorSystem == ColorSystem.NoColors) return None;
        return colorSystem switch
        {
            // 61 is a blue shade, 168 its complementary red shade (xterm-256).
            ColorSystem.EightBit => new ShowPalette(
                "\u001b[1;38;5;61m", "\u001b[38;5;168m"),
            // The same pair of colours in real colours.
            ColorSystem.TrueColor => new ShowPalette(
                "\u001b[1;38;2;94;77;171m", "\u001b[38;2;194;80;139m"),
            // Fewer colours: bold headings, plain numbers.
            _ => new ShowPalette("\u001b[1m", ""),
        };
    }

    /// <summary>
    /// Decides on the terminal's own capabilities: escape sequences only when
    /// the output reaches a terminal and that terminal understands them.
    /// </summary>
    public static ShowPalette ForConsole()
        => For(!Console.IsOutputRedirected
                   && Spectre.Console.AnsiConsole.Profile.Capabilities.Ansi,
               Spectre.Console.AnsiConsole.Profile.Capabilities.ColorSystem);

    /// <summary>
    /// Empty text is returned as is, so no bare start and reset sequence is written.
    /// </summary>
    public string Heading(string text)
        => headingStart.Length > 0 && text.Length > 0
            ? headingStart + text + Reset
            : text;

    /// <summary>
    /// Numbers: percentages, shares, thread counts, item counts -- numeric
    /// values only, never names.
    /// </summary>
    public string Number(string text)
        => numberStart.Length > 0 && text.Length > 0
            ? numberStart + text + Reset
            : text;
}
