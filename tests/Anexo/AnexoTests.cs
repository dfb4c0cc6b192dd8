/*
 * End-to-end tests of the attachment API through the shared web fixture. They cover multipart
 * upload, listing by invoice, content download, text-column storage switched on by a parameter,
 * and the rejection of oversized, non-numeric or empty uploads. Random invoice numbers keep runs
 * apart without cleanup.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Enterprise.Models;
using Enterprise.Tests.Dados;
using Enterprise.Tests.Web;
using Enterprise.UseCases.Anexo;
using Xunit;

namespace Enterprise.Tests.Anexo;

/// <summary>
/// Tests in one xUnit collection share the ApiWeb fixture and do not run in parallel with each
/// other.
/// </summary>
[Collection("Web")]
public class AnexoTests
{
    private readonly HttpClient cliente;

    public AnexoTests(ApiWeb api) => cliente = api.Cliente();

    /// <summary>A PDF of every byte value but NUL (PostgreSQL text holds no NUL), so both storage forms can hold it.</summary>
    private static byte[] Pdf(string texto) =>
        Encoding.ASCII.GetBytes($"%PDF-1.4\n{texto}\n").Concat(Enumerable.Range(1, 255).Select(b => (byte)b)).ToArray();

    /// <summary>
    /// Sends the file as form field "arquivo" with its file name, and the invoice number as
    /// "twNumOrdNfs".
    /// </summary>
    private Task<HttpResponseMessage> Enviar(string nota, string nome, byte[] conteudo) => cliente.PostAsync("api/Anexo",
        new MultipartFormDataContent { { new ByteArrayContent(conteudo), "arquivo", nome }, { new StringContent(nota), "twNumOrdNfs" } });

    private static async Task<string?> Mensagem(HttpResponseMessage resposta) =>
        (await resposta.Content.ReadFromJsonAsync<ErroSistema>())?.Mensagem;

    [Fact]
    public async Task Anexa_dois_pdfs_a_uma_nota_lista_os_dois_e_baixa_cada_um_igual()
    {
        var nota = Random.Shared.Next(1_000_000, int.MaxValue);
        var pdfs = new Dictionary<string, byte[]> { [$"{nota}.pdf"] = Pdf("um"), [$"{nota}_20240131120000.pdf"] = Pdf("dois") };
        foreach (var (nome, bytes) in pdfs)
            Assert.Equal(HttpStatusCode.OK, (await Enviar(nota.ToString(), nome, bytes)).StatusCode);

        // The same name again is the stored attachment, not a third one.
        var reenvio = await (await Enviar(nota.ToString(), $"{nota}.pdf", Pdf("um"))).Content.ReadFromJsonAsync<AnexarPdfCelularOutput>();

        var lista = await cliente.GetFromJsonAsync<List<ListarAnexos.OutputItem>>($"api/Anexo/NotaFiscal/{nota}");
        // Names are trimmed before comparing, so padding around a stored name does not fail the
        // test; both uploads must be listed and nothing else.
        Assert.Equal(pdfs.Keys.Order(), lista!.Select(a => a.NomeAnexo.Trim()).Order());
        // Re-sending a name must return the Oid of the attachment already listed under that name.
        Assert.Equal(lista.Single(a => a.NomeAnexo.Trim() == $"{nota}.pdf").OidAnexo, reenvio!.AnexoOid);

        foreach (var anexo in lista)
        {
            var resposta = await cliente.GetAsync($"api/Anexo/{anexo.OidAnexo}/Conteudo");
            Assert.Equal("application/pdf", resposta.Content.Headers.ContentType?.MediaType);
            // Each download must match its upload byte for byte, bytes 1 to 255 included.
            Assert.Equal(pdfs[anexo.NomeAnexo.Trim()], await resposta.Content.ReadAsByteArrayAsync());
        }
    }

    [Fact]
    public async Task Com_FORMATO_ITEM_EXTERNO_TEXTO_S_grava_em_DADOTEXTO_e_devolve_os_mesmos_bytes()
    {
        using var db = BancoDeTestes.NovoContexto();
        // Finds or creates the FORMATO_ITEM_EXTERNO_TEXTO definition, which stays in place
        // afterwards; only the parameter row is removed.
        var definicao = db.Set<DadoAdicional>().FirstOrDefault(d => d.Valor == "FORMATO_ITEM_EXTERNO_TEXTO")
                        ?? db.Set<DadoAdicional>().Add(new DadoAdicional { Valor = "FORMATO_ITEM_EXTERNO_TEXTO" }).Entity;
        db.SaveChanges();
        // Sets the parameter to "S" on the GERAL category, and the upload is then expected to
        // report DADOTEXTO as the column it wrote.
        var parametro = db.Aditivos.Add(new Aditivo { ItemOid = Oids.Oid.Categoria.GERAL, DadoAdicionalOid = definicao.Oid, ValorTexto = "S" }).Entity;
        db.SaveChanges();
        try
        {
            var nota = Random.Shared.Next(1_000_000, int.MaxValue);
            var pdf = Pdf("texto");
            var anexado = await (await Enviar(nota.ToString(), $"{nota}.pdf", pdf)).Content.ReadFromJsonAsync<AnexarPdfCelularOutput>();

            Assert.Equal("DADOTEXTO", anexado!.ColunaGravada);
            Assert.Equal(pdf, await cliente.GetByteArrayAsync($"api/Anexo/{anexado.AnexoOid}/Conteudo"));
        }
        finally
        {
            // Removing the parameter in finally restores default storage even when an assertion
            // fails.
            db.Aditivos.Remove(parametro);
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task Recusa_arquivo_acima_de_10_MB_nota_que_nao_e_numero_e_arquivo_vazio()
    {
        // The header bytes push the file just past TamanhoMaximoBytes, which must give 413.
        var grande = await Enviar("123", "123.pdf", Pdf("grande").Concat(new byte[AnexarPdfCelular.TamanhoMaximoBytes]).ToArray());
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, grande.StatusCode);

        var naoNumerica = await Enviar("abc", "123.pdf", Pdf("x"));
        Assert.Equal(HttpStatusCode.BadRequest, naoNumerica.StatusCode);
        Assert.Equal("Nota fiscal do anexo (twNumOrdNfs) inválida.", await Mensagem(naoNumerica));

        var vazio = await Enviar("123", "123.pdf", Array.Empty<byte>());
        Assert.Equal(HttpStatusCode.BadRequest, vazio.StatusCode);
        // EndsWith lets the message carry a prefix.
        Assert.EndsWith("Conteúdo do anexo deve ser informado.", await Mensagem(vazio));
    }
}
