/*
 * Converts plain text into a self-contained HTML page whose title and text are all HTML-encoded.
 * Blocks separated by blank lines each get an optional h2 heading, then either a bullet list, when
 * every remaining line starts with "• ", or a paragraph joining its lines with <br>.
 */
using System.Linq;
using System.Net;
using System.Text;

namespace VelvoRo
{
    static class NativeMethods
    {
        public const int WM_KEYDOWN = 0x0100;
    }

    /// <summary>
    /// Builds the page for DocumentWindow from plain text: every text escaped, no script and no
    /// outside resources.
    /// </summary>
    public static class DocumentPages
    {
        public static string Build(string title, string text, bool history)
        {
            var page = new StringBuilder("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\">");
            // The policy blocks every resource type, scripts included, and permits only the inline
            // style block below.
            page.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">");
            page.Append("<title>").Append(WebUtility.HtmlEncode(title)).Append("</title>");
            page.Append("<style>body{font-family:'Segoe UI',sans-serif;font-size:1.1em;line-height:1.5;margin:1.5em;max-width:50em}</style></head><body>");
            page.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");
            // CRLF is normalised first so Windows text splits on blank lines; null text yields a
            // page with just the heading.
            foreach (string block in (text ?? "").Replace("\r\n", "\n").Split(new[] { "\n\n" }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] lines = block.Split('\n');
                int first = 0;
                // A version line in the history, or a short line without a closing full stop in
                // the help, heads its block.
                if (history ? lines[0].StartsWith("Version ") : lines[0].Length <= 60 && !lines[0].TrimEnd().EndsWith(".") && !lines[0].StartsWith("•"))
                {
                    page.Append("<h2>").Append(WebUtility.HtmlEncode(lines[0])).Append("</h2>");
                    // Skipping the heading line keeps it out of the list or paragraph built below.
                    first = 1;
                }
                var rest = lines.Skip(first).ToArray();
                // A block that is only a heading emits nothing more; Substring(2) drops the
                // two-character "• " marker.
                if (rest.Length > 0 && rest.All(l => l.StartsWith("• ")))
                    page.Append("<ul>").Append(string.Concat(rest.Select(l => "<li>" + WebUtility.HtmlEncode(l.Substring(2)) + "</li>"))).Append("</ul>");
                else if (rest.Length > 0)
                    page.Append("<p>").Append(string.Join("<br>", rest.Select(WebUtility.HtmlEncode))).Append("</p>");
            }
            return page.Append("</body></html>").ToString();
        }
    }
}
