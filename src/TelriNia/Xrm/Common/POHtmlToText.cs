/*
 * Turns HTML into plain text by walking the node tree depth-first. Text is HTML-decoded and its
 * whitespace runs are collapsed to one space. Comments, script, style and head are dropped, and br
 * adds a line break. Block elements get a line break before and after, never two in a row, and the
 * result is trimmed.
 */
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace TelriNia.Xrm.Common
{
    /// <summary>Turns an HTML body into plain text: block elements and line breaks become new lines.</summary>
    public class POHtmlToText
    {
        public string Convert(string html)
        {
            var document = new HtmlDocument();
            document.LoadHtml(html);
            var text = new StringBuilder();
            Append(document.DocumentNode, text);
            return text.ToString().Trim();
        }

        private static void Append(HtmlNode node, StringBuilder text)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;
                case HtmlNodeType.Text:
                    string value = WebUtility.HtmlDecode(node.InnerText);
                    // Text that is only whitespace adds a single space, and only after a non-space
                    // character, so "<b>a</b> <i>b</i>" gives "a b".
                    if (value.Trim().Length > 0)
                        text.Append(System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " "));
                    else if (value.Length > 0 && text.Length > 0 && !char.IsWhiteSpace(text[text.Length - 1]))
                        text.Append(' ');
                    return;
            }

            string name = node.Name.ToLowerInvariant();
            if (name == "script" || name == "style" || name == "head")
                return;
            if (name == "br")
            {
                text.AppendLine();
                return;
            }

            bool block = name is "p" or "div" or "tr" or "li" or "table" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "ul" or "ol";
            if (block) NewLine(text);
            foreach (HtmlNode child in node.ChildNodes)
                Append(child, text);
            if (block) NewLine(text);
        }

        private static void NewLine(StringBuilder text)
        {
            // Checking the last character keeps adjacent blocks from piling up blank lines:
            // "<p>a</p><p>b</p>" gives "a", one line break, then "b".
            if (text.Length > 0 && text[text.Length - 1] != '\n')
                text.AppendLine();
        }
    }
}
