using System.Net;
using System.Text.RegularExpressions;

namespace Enterprise.Utils;

public static class HtmlFormatter
{
    /// <summary>
    /// HTML as WhatsApp text: bold as *x*, italic as _x_, strike-through as ~x~, a line per
    /// paragraph, line break or list item; other tags dropped and entities decoded.
    /// </summary>
    public static string ConverterHtmlParaWhatsapp(string html)
    {
        var texto = Regex.Replace(html ?? string.Empty, @"\r?\n", " ");
        texto = Regex.Replace(texto, @"</?(strong|b)\b[^>]*>", "*", RegexOptions.IgnoreCase);
        texto = Regex.Replace(texto, @"</?(em|i)\b[^>]*>", "_", RegexOptions.IgnoreCase);
        texto = Regex.Replace(texto, @"</?(s|strike|del)\b[^>]*>", "~", RegexOptions.IgnoreCase);
        texto = Regex.Replace(texto, @"<li\b[^>]*>", "\n- ", RegexOptions.IgnoreCase);
        texto = Regex.Replace(texto, @"<br\s*/?>|</(p|div|h[1-6]|tr|ul|ol)>", "\n", RegexOptions.IgnoreCase);
        texto = WebUtility.HtmlDecode(Regex.Replace(texto, "<[^>]+>", string.Empty));
        var linhas = texto.Split('\n').Select(l => Regex.Replace(l, @"[ \t\u00a0]+", " ").Trim());
        return Regex.Replace(string.Join("\n", linhas), @"\n{3,}", "\n\n").Trim();
    }
}
