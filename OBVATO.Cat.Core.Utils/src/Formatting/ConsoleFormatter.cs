/*
 * Writes a string to the console in the given foreground and background colors, then restores the
 * colors set before, so later output keeps its previous look.
 */
namespace OBVATO.Cat.Core.Utils.Formatting;

public static class ConsoleFormatter
{
	public static void WriteWithColors(this string content, ConsoleColor foregroundColor,
				ConsoleColor backgroundColor)
	{
		var toRestoreBg = Console.BackgroundColor;
		var toRestoreFg = Console.ForegroundColor;

		Console.BackgroundColor = backgroundColor;
		Console.ForegroundColor = foregroundColor;
		Console.Write(content);

		Console.BackgroundColor = toRestoreBg;
		Console.ForegroundColor = toRestoreFg;
	}
}
