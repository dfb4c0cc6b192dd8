/*
 * Builds the parts of a notice about receivables coming due. It produces HTML email text with a
 * table of receivables, and WhatsApp-style HTML text that points to an attached PDF instead of
 * showing the table. It also renders that PDF from HTML with Aspose.Words. Both text renderers
 * first fill {{name}} or {name} placeholders through AplicarMascaras and then replace the
 * [[TABELA_TITULOS]] marker. CriarTabela builds the one table that the email and the PDF share,
 * with dates and amounts formatted in pt-BR.
 */
using Aspose.Words;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Enterprise.UseCases.Mensageria
{
    /// <summary>
    /// One receivable as shown in a table row; a null Vencimento prints as an empty cell, and
    /// Numero and NumeroPedido are HTML-encoded before output.
    /// </summary>
    internal sealed class TituloInformativoContaAReceber
    {
        public string Numero { get; set; }

        public string? Serie { get; set; }

        public string? NumeroPedido { get; set; }

        public DateTime? Vencimento { get; set; }

        public decimal ValorOriginal { get; set; }

        public decimal Saldo { get; set; }
    }

    internal static class InformativoContasAReceberAVencer
    {
        internal const string MarcadorTabela = "[[TABELA_TITULOS]]";
        internal const string ReferenciaPdfWhatsapp = "Consulte no PDF anexo a relação dos títulos e totalizadores.";
        /// <summary>
        /// At each position the double-brace branch is tried first, so "{{ cliente }}" is consumed
        /// whole with key "cliente". Without it, the single-brace branch would match the inner "{
        /// cliente }" and leave stray outer braces. Names cannot contain braces.
        /// </summary>
        private static readonly Regex Mascara = new(@"\{\{(?<nome>[^{}]+)\}\}|\{(?<nome2>[^{}]+)\}", RegexOptions.Compiled);
        /// <summary>
        /// pt-BR formatting gives 1.234,56 for amounts and dd/MM/yyyy for dates.
        /// </summary>
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("pt-BR");

        internal static string RenderizarEmailTabela(
            string modelo, IReadOnlyList<TituloInformativoContaAReceber> titulos, IDictionary<string, string?> mascaras)
        {
            // Placeholders are filled before the table is inserted, so braces inside receivable or
            // order numbers are never read as placeholders.
            var html = AplicarMascaras(modelo ?? string.Empty, mascaras);
            var tabela = CriarTabela(titulos);
            if (html.IndexOf(MarcadorTabela, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A p or div holding only the marker is replaced as a whole, which keeps the table
                // out of a paragraph. The second pass then replaces any marker left inline in
                // other text. Evaluators insert the text verbatim, so the "$" in "R$" is not read
                // as a substitution.
                var blocoMarcador = "<(?:p|div)\\b[^>]*>\\s*" +
                    Regex.Escape(MarcadorTabela) + "\\s*</(?:p|div)>";
                html = Regex.Replace(html, blocoMarcador, _ => tabela, RegexOptions.IgnoreCase);
                return Regex.Replace(html, Regex.Escape(MarcadorTabela), _ => tabela, RegexOptions.IgnoreCase);
            }
            // Without a marker the table goes after the whole template.
            return html + tabela;
        }

        internal static string RenderizarWhatsapp(
            string modelo, IDictionary<string, string?> mascaras)
        {
            var html = AplicarMascaras(modelo ?? string.Empty, mascaras);
            // Headings become bold paragraphs, e.g. "<h2 class='x'>Aviso</h2>" turns into
            // "<p><strong>Aviso</strong></p>"; attributes on the opening tag are dropped.
            html = Regex.Replace(html, "<h[1-6]\\b[^>]*>", "<p><strong>", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "</h[1-6]>", "</strong></p>", RegexOptions.IgnoreCase);
            var referenciaPdf = "<p>" + ReferenciaPdfWhatsapp + "</p>";
            var blocoMarcador = "<(?:p|div)\\b[^>]*>\\s*" +
                Regex.Escape(MarcadorTabela) + "\\s*</(?:p|div)>";
            // With no marker the PDF reference is still appended, so the message points to the
            // attachment either way.
            if (html.IndexOf(MarcadorTabela, StringComparison.OrdinalIgnoreCase) < 0)
                return html + referenciaPdf;

            html = Regex.Replace(html, blocoMarcador, _ => referenciaPdf, RegexOptions.IgnoreCase);
            return Regex.Replace(html, Regex.Escape(MarcadorTabela), _ => referenciaPdf, RegexOptions.IgnoreCase);
        }

        internal static byte[] GerarPdf(string nomeCliente,
            IReadOnlyList<TituloInformativoContaAReceber> titulos)
        {
            // The client name is HTML-encoded; the table is the same one CriarTabela builds for
            // the email.
            var html = new StringBuilder()
                .Append("<html><body style='font-family:Arial,sans-serif;font-size:10pt'>")
                .Append("<h2 style='color:#123c76'>INFORMATIVO DE VENCIMENTOS</h2>")
                .Append("<p>Prezado(a) <b>").Append(WebUtility.HtmlEncode(nomeCliente)).Append("</b>,</p>")
                .Append("<p>Apresentamos abaixo a relação dos seus títulos programados para vencimento:</p>")
                .Append(CriarTabela(titulos))
                .Append("<p>Este é um lembrete preventivo para auxiliar no seu planejamento financeiro.</p>")
                .Append("<p><i>Caso o agendamento ou pagamento já tenha sido efetuado, favor desconsiderar este aviso.</i></p>")
                .Append("<p>Atenciosamente,<br/><b>Departamento Financeiro</b></p></body></html>")
                .ToString();
            const string licenseFile = "/Aspose.Words.lic";
            // The license file is loaded only if it exists at that absolute path, and again on
            // every call; without it the document is still generated.
            if (File.Exists(licenseFile))
                new License().SetLicense(licenseFile);
            var document = new Document();
            // Landscape with 36-point side margins (half an inch) widens the area available to the
            // five-column table.
            document.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            document.FirstSection.PageSetup.LeftMargin = 36;
            document.FirstSection.PageSetup.RightMargin = 36;
            new DocumentBuilder(document).InsertHtml(html);
            using var stream = new MemoryStream();
            document.Save(stream, SaveFormat.Pdf);
            return stream.ToArray();
        }

        internal static string CriarTabela(IReadOnlyList<TituloInformativoContaAReceber> titulos)
        {
            var tabela = new StringBuilder()
                .Append("<table role='presentation' style='border-collapse:collapse;width:100%;font-family:Arial,sans-serif;font-size:13px;color:#243247;border:1px solid #d7e0eb' border='0' cellpadding='0' cellspacing='0'>")
                .Append("<thead><tr style='background-color:#123c76;color:#ffffff'>")
                .Append("<th style='padding:12px 10px;text-align:left;border:1px solid #123c76;color:#ffffff'>Nº Conta a Receber</th>")
                .Append("<th style='padding:12px 10px;text-align:left;border:1px solid #123c76;color:#ffffff'>Vencimento</th>")
                .Append("<th style='padding:12px 10px;text-align:right;border:1px solid #123c76;color:#ffffff'>Valor Original (R$)</th>")
                .Append("<th style='padding:12px 10px;text-align:right;border:1px solid #123c76;color:#ffffff'>Saldo (R$)</th>")
                .Append("<th style='padding:12px 10px;text-align:left;border:1px solid #123c76;color:#ffffff'>Nº Pedido</th></tr></thead><tbody>");
            for (var i = 0; i < titulos.Count; i++)
            {
                var titulo = titulos[i];
                // Row colour alternates by index: rows 0, 2, 4 are white and rows 1, 3, 5 use
                // #f4f7fb.
                var background = i % 2 == 0 ? "#ffffff" : "#f4f7fb";
                tabela.Append("<tr style='background-color:").Append(background).Append("'>")
                    .Append("<td style='padding:11px 10px;border:1px solid #d7e0eb;font-weight:bold;color:#123c76'>")
                    .Append(WebUtility.HtmlEncode(titulo.Numero)).Append("</td><td style='padding:11px 10px;border:1px solid #d7e0eb;white-space:nowrap'>")
                    .Append(titulo.Vencimento?.ToString("dd/MM/yyyy", Cultura) ?? string.Empty)
                    .Append("</td><td style='padding:11px 10px;border:1px solid #d7e0eb;text-align:right;white-space:nowrap'>")
                    .Append(Valor(titulo.ValorOriginal))
                    .Append("</td><td style='padding:11px 10px;border:1px solid #d7e0eb;text-align:right;white-space:nowrap'>")
                    .Append(Valor(titulo.Saldo))
                    .Append("</td><td style='padding:11px 10px;border:1px solid #d7e0eb'>")
                    .Append(WebUtility.HtmlEncode(titulo.NumeroPedido)).Append("</td></tr>");
            }
            // The totals row spans the first two columns, and its label is singular only for
            // exactly one item. An empty list yields no data rows and "TOTAL · 0 títulos" with
            // sums of 0,00.
            tabela.Append("<tr style='font-weight:bold;background-color:#e9f1fb;color:#123c76'>")
                .Append("<td colspan='2' style='padding:12px 10px;border:1px solid #c5d4e5;border-top:2px solid #123c76'>TOTAL · ")
                .Append(titulos.Count)
                .Append(titulos.Count == 1 ? " título" : " títulos")
                .Append("</td>")
                .Append("<td style='padding:12px 10px;border:1px solid #c5d4e5;border-top:2px solid #123c76;text-align:right;white-space:nowrap'>")
                .Append(Valor(titulos.Sum(t => t.ValorOriginal)))
                .Append("</td>")
                .Append("<td style='padding:12px 10px;border:1px solid #c5d4e5;border-top:2px solid #123c76;text-align:right;white-space:nowrap'>")
                .Append(Valor(titulos.Sum(t => t.Saldo)))
                .Append("</td><td style='padding:12px 10px;border:1px solid #c5d4e5;border-top:2px solid #123c76'>&nbsp;</td></tr></tbody></table>");
            return tabela.ToString();
        }

        internal static string AplicarMascaras(string texto, IDictionary<string, string?> mascaras)
        {
            // Each placeholder key is trimmed and looked up in mascaras. A missing key and a null
            // value both become an empty string, so unknown placeholders disappear instead of
            // staying in the text. Example: with valor = "10", "Total: {valor}" becomes "Total:
            // 10".
            return Mascara.Replace(texto, match =>
            {
                var chave = match.Groups["nome"].Success
                    ? match.Groups["nome"].Value.Trim()
                    : match.Groups["nome2"].Value.Trim();
                return mascaras.TryGetValue(chave, out var valor) ? valor ?? string.Empty : string.Empty;
            });
        }

        /// <summary>
        /// N2 keeps two decimals with pt-BR separators: 1234.5 becomes "1.234,50".
        /// </summary>
        private static string Valor(decimal valor) => valor.ToString("N2", Cultura);
    }
}
