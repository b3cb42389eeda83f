/*
 * Each helper escapes the text before wrapping it in a color tag, so brackets in messages print
 * literally instead of being parsed as markup.
 */
using Spectre.Console;

namespace Sdt.Tui;

public static class Theme
{
    public static Style DimStyle { get; } = new(Color.Grey);

    public static string Ok(string text) => "[#40c057]" + Markup.Escape(text) + "[/]";

    public static string Fail(string text) => "[#ff4040]" + Markup.Escape(text) + "[/]";

    public static string Faint(string text) => "[grey]" + Markup.Escape(text) + "[/]";
}
