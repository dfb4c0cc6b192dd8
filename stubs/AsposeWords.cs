// STAND-IN for Aspose.Words (a paid library that can't be used here), with only the members
// InformativoContasAReceberAVencer.GerarPdf calls. It is not Aspose.Words: DocumentBuilder.InsertHtml
// keeps only the HTML's text (one line per paragraph, heading or table row, cells separated by " | ")
// and Document.Save writes that text into a PDF through PDFsharp, with a font from /usr/share/fonts.
// License.SetLicense refuses every licence.
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Aspose.Words;

public class License
{
    public void SetLicense(string licenseName) =>
        throw new InvalidOperationException($"Licença [{licenseName}] recusada: Aspose.Words é um substituto (stubs/AsposeWords.cs).");
}

public enum SaveFormat { Pdf }

public enum Orientation { Portrait, Landscape }

public class PageSetup
{
    public Orientation Orientation { get; set; } = Orientation.Portrait;
    public double LeftMargin { get; set; } = 72;
    public double RightMargin { get; set; } = 72;
}

public class Section
{
    public PageSetup PageSetup { get; } = new();
}

public class Document
{
    /// <summary>
    /// Top margin and font size are fixed here, and the page width below is fixed at 595 or 842
    /// points by orientation. This stub's PageSetup has no TopMargin, BottomMargin or PageWidth,
    /// all of which the Aspose.Words PageSetup has.
    /// </summary>
    private const double _Topo = 72, _TamanhoFonte = 10;
    internal readonly List<string> Linhas = new();

    public Section FirstSection { get; } = new();

    public void Save(Stream stream, SaveFormat saveFormat)
    {
        FonteDoSistema.Registrar();
        var setup = FirstSection.PageSetup;
        var pdf = new PdfDocument();
        var fonte = new XFont(FonteDoSistema.Familia, _TamanhoFonte);
        PdfPage pagina = null;
        XGraphics grafico = null;
        double y = 0;

        foreach (var linha in Linhas.SelectMany(l => _Quebrar(l, fonte, setup)))
        {
            if (pagina == null || y + _TamanhoFonte * 1.4 > pagina.Height.Point - _Topo)
            {
                grafico?.Dispose();
                pagina = pdf.AddPage();
                pagina.Orientation = setup.Orientation == Orientation.Landscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
                grafico = XGraphics.FromPdfPage(pagina);
                y = _Topo;
            }
            grafico.DrawString(linha, fonte, XBrushes.Black, new XPoint(setup.LeftMargin, y));
            y += _TamanhoFonte * 1.4;
        }

        grafico?.Dispose();
        if (pdf.PageCount == 0)
            pdf.AddPage();
        pdf.Save(stream, false);
    }

    /// <summary>Wraps a line at spaces to the page width between the margins.</summary>
    private static IEnumerable<string> _Quebrar(string linha, XFont fonte, PageSetup setup)
    {
        var largura = (setup.Orientation == Orientation.Landscape ? 842 : 595) - setup.LeftMargin - setup.RightMargin;
        var medida = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var atual = "";
        foreach (var palavra in linha.Split(' '))
        {
            var tentativa = atual.Length == 0 ? palavra : atual + " " + palavra;
            if (atual.Length > 0 && medida.MeasureString(tentativa, fonte).Width > largura)
            {
                yield return atual;
                tentativa = palavra;
            }
            atual = tentativa;
        }
        yield return atual;
    }
}

public class DocumentBuilder
{
    private readonly Document _documento;

    public DocumentBuilder(Document documento) => _documento = documento;

    public void InsertHtml(string html)
    {
        var texto = Regex.Replace(html ?? "", @"</t[dh]>\s*<t[dh]\b[^>]*>", " | ", RegexOptions.IgnoreCase);
        texto = Regex.Replace(texto, @"<br\s*/?>|</?(p|div|h[1-6]|tr|table|thead|tbody)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        texto = WebUtility.HtmlDecode(Regex.Replace(texto, "<[^>]+>", ""));
        _documento.Linhas.AddRange(texto.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0));
    }
}

/// <summary>Gives PDFsharp, which finds no font by itself on Linux, one TrueType font of the system for every family.</summary>
internal class FonteDoSistema : IFontResolver
{
    internal const string Familia = "Informativo";
    private static readonly object _Trava = new();
    private static byte[] _Fonte;

    internal static void Registrar()
    {
        lock (_Trava)
        {
            if (GlobalFontSettings.FontResolver != null)
                return;
            var arquivo = Directory.Exists("/usr/share/fonts")
                ? Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories)
                    .OrderBy(f => Path.GetFileName(f) == "DejaVuSans.ttf" ? 0 : 1).FirstOrDefault()
                : null;
            _Fonte = arquivo != null ? File.ReadAllBytes(arquivo) : throw new InvalidOperationException("Nenhuma fonte TrueType em /usr/share/fonts.");
            GlobalFontSettings.FontResolver = new FonteDoSistema();
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(Familia);

    public byte[] GetFont(string faceName) => _Fonte;
}
