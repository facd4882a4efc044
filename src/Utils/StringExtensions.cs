/*
 * Drops a suffix matched without regard to case: "Report.PDF" minus ".pdf" gives "Report".
 */
namespace TellaTra.Maui.Utils;

public static class StringExtensions
{
    public static string RemoveFromEnd(this string text, string suffix) =>
        text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? text[..^suffix.Length] : text;
}
