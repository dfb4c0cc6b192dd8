/*
 * Builds a preview of a message template for the accounts-receivable-due event from fixed sample
 * data rather than real customer records. Executar loads the template and rejects it when it is
 * missing, when the user may not see its branch, or when its event is any other. It then fills a
 * case-insensitive marker dictionary from two sample titles. Those markers and titles feed the
 * email table renderer, the WhatsApp renderer, the subject mask replacement and the PDF generator,
 * and the PDF bytes are returned as Base64. Any exception becomes an operation result instead of
 * propagating.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Web;
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem
{
    public class GerarPreviaModeloMensagem
    {
        public ResultadoOperacao<GerarPreviaModeloMensagemOutput> Executar(
            int id,
            UsuarioLogado usuario,
            EnterpriseDBContext dbContext)
        {
            try
            {
                var modelo = dbContext.ModelosMensagens.AsNoTracking().SingleOrDefault(m => m.Id == id);
                // A missing template and a template from an unauthorized branch produce the same
                // error message.
                if (modelo == null || !ModeloMensagemUtils.CodigoFilialAutorizada(modelo.codigoFilial, usuario))
                    return _Erro("Modelo de mensagem não encontrado ou filial não autorizada.");

                // Only the event's internal name is read. If no event matches, the result is null,
                // and the comparison below then fails with the "only for this event" error.
                var nomeEvento = dbContext.EventosMensagerias.AsNoTracking()
                    .Where(e => e.Id == modelo.IdEvento)
                    .Select(e => e.NomeInterno)
                    .SingleOrDefault();
                if (nomeEvento != Constantes.Mensageria.ModelosMensagens.ContaAReceberAVencer.nomeInterno)
                    return _Erro("Prévia disponível apenas para Conta a Receber a Vencer.");

                // Both sample titles fall due seven days after the server's current date, so the
                // preview shows an upcoming due date.
                var vencimento = DateTime.Today.AddDays(7);
                var titulos = new List<TituloInformativoContaAReceber>
                {
                    new() { Numero = "000285006", Serie = "1", NumeroPedido = "157049", Vencimento = vencimento, ValorOriginal = 1317.06m, Saldo = 1317.06m },
                    new() { Numero = "000285630", Serie = "1 / 01", NumeroPedido = "157912", Vencimento = vencimento, ValorOriginal = 1895.06m, Saldo = 1895.06m }
                };

                var cultura = CultureInfo.GetCultureInfo("pt-BR");
                // Keys match regardless of case. Totals use pt-BR formatting, so 1317.06 + 1895.06
                // gives "R$ 3.212,12". Per-title markers join each title's value with ", ", for
                // example "000285006, 000285630".
                var markers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Nome Cliente"] = "Cliente Exemplo",
                    ["Nome Fantasia Empresa"] = "Empresa Exemplo",
                    ["Nome Fantasia Filial"] = "Filial Exemplo",
                    ["Total Titulos"] = titulos.Count.ToString(cultura),
                    ["Total Valor Original"] = "R$ " + titulos.Sum(t => t.ValorOriginal).ToString("N2", cultura),
                    ["Total Saldo"] = "R$ " + titulos.Sum(t => t.Saldo).ToString("N2", cultura),
                    ["Numero Conta A Receber"] = string.Join(", ", titulos.Select(t => t.Numero)),
                    ["Numero Pedido"] = string.Join(", ", titulos.Select(t => t.NumeroPedido)),
                    ["Serie Conta A Receber"] = string.Join(", ", titulos.Select(t => t.Serie)),
                    ["Vencimento"] = string.Join(", ", titulos.Select(t => t.Vencimento?.ToString("dd/MM/yyyy", cultura))),
                    ["Valor Original"] = string.Join(", ", titulos.Select(t => "R$ " + t.ValorOriginal.ToString("N2", cultura))),
                    ["Saldo"] = string.Join(", ", titulos.Select(t => "R$ " + t.Saldo.ToString("N2", cultura)))
                };

                // The email renderer receives the title list as well as the markers, so it can
                // build the table rows itself.
                var emailHtml = InformativoContasAReceberAVencer.RenderizarEmailTabela(modelo.TextoMensagem, titulos, markers);
                // This produces WhatsApp text from the template that is still in HTML form; it is
                // converted to WhatsApp formatting when the result is built below.
                var whatsapp = InformativoContasAReceberAVencer.RenderizarWhatsapp(modelo.TextoMensagem, markers);
                // The PDF takes the sample customer name as a literal rather than from the
                // markers, so changing one does not change the other.
                var pdfBase64 = Convert.ToBase64String(InformativoContasAReceberAVencer.GerarPdf("Cliente Exemplo", titulos));

                // The subject goes through the same mask replacement as the body, using the same
                // dictionary.
                return new ResultadoOperacao<GerarPreviaModeloMensagemOutput>
                {
                    Status = StatusOperacao.SUCESSO,
                    Resultado = new GerarPreviaModeloMensagemOutput
                    {
                        Assunto = InformativoContasAReceberAVencer.AplicarMascaras(modelo.Assunto, markers),
                        EmailHtml = emailHtml,
                        WhatsappTexto = HtmlFormatter.ConverterHtmlParaWhatsapp(whatsapp),
                        PdfBase64 = pdfBase64
                    }
                };
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<GerarPreviaModeloMensagemOutput>.Obter(ex);
            }
        }

        private static ResultadoOperacao<GerarPreviaModeloMensagemOutput> _Erro(string mensagem) => new()
        {
            Status = StatusOperacao.ERRO,
            Erro = new ErroSistema { CodigoErro = "E000A", Mensagem = mensagem }
        };
    }

    /// <summary>
    /// Preview payload. Subject and email HTML are assigned on the success path, while the WhatsApp
    /// text and the PDF properties are declared nullable.
    /// </summary>
    public class GerarPreviaModeloMensagemOutput
    {
        public string Assunto { get; set; } = null!;
        public string EmailHtml { get; set; } = null!;
        public string? WhatsappTexto { get; set; }
        public string? PdfBase64 { get; set; }
    }
}
