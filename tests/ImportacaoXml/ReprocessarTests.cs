/*
 * Holds the machinery shared by both parts of the partial ReprocessarTests, and the NF-e debit and
 * credit cases. A test prepares a document with NovaNFe or NovoDocumento and stores it as a
 * pending row with NovaPendencia, either as a file in a new temporary folder or as XML text. It
 * posts the row with Reprocessar and reads the written rows back through a fresh context. Oids,
 * keys, CNPJs, EANs, the unit symbol and the TpO hierarchy are drawn at random on each call, so
 * runs never clash.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.Tests.Dados;
using Enterprise.Tests.Web;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais;
using GalraRo.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.ImportacaoXml;

/// <summary>
/// Reprocessing an imported document through the running API on PostgreSQL, from the file or the XML text its
/// pending row keeps, with the rows and files each test makes: here an NF-e debit note (finNFe 6) or credit note
/// (finNFe 5); the other models in ReprocessarOutrosModelosTests.cs.
/// </summary>
[Collection("Web")]
public partial class ReprocessarTests
{
    private const string Rota = "api/ImportacaoXmlNotasFiscais/reprocessarImportacaoXmlNotaFiscal";
    private readonly HttpClient _api;

    // User 1 of stubs/usuarios-token.txt, authorised on branch 01.
    public ReprocessarTests(ApiWeb api) => _api = api.Cliente();

    /// <summary>
    /// NumOrdReferenciada stays 0 when no note is referenced.
    /// </summary>
    private record Documento(string Modelo, string Finalidade, string Xml, string Chave, int OidTpO, int NumOrdReferenciada = 0);

    /// <summary>
    /// Gives n random decimal digits, which may start with zero. For example, Digitos(3) can give
    /// "072".
    /// </summary>
    private static string Digitos(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => Random.Shared.Next(10)));

    /// <summary>
    /// A document of tests/ImportacaoXml/Dados with new keys and CNPJs, and what importing it reads: branch 01
    /// with the recipient's CNPJ, the issuer (supplier of a debit note, customer of a credit note) with its
    /// setting TPO_PADRAO_IMPORTACAO_NFE_DEBITO, that TpO (billing, books, the note's finNFe), the two products
    /// (by EAN) and their unit, and for the debit note the exit note it refers to.
    /// </summary>
    private static Documento NovaNFe(bool debito, bool emitenteCadastrado = true)
    {
        int oid = Random.Shared.Next(100_000_000, 2_000_000_000);
        string chave = Digitos(44), cnpjFilial = Digitos(14), cnpjEmitente = Digitos(14), ean1 = Digitos(13), ean2 = Digitos(13);
        // The "7." and "8." prefixes keep the TpO hierarchies of debit and credit notes apart, and
        // eight random digits make each one unique.
        string chaveReferenciada = Digitos(44), hierarquia = (debito ? "7." : "8.") + Digitos(8);
        // Three random uppercase letters, from 'A' + 0 to 'A' + 25.
        string unidade = string.Concat(Enumerable.Range(0, 3).Select(_ => (char)('A' + Random.Shared.Next(26))));
        // The templates hold named placeholders, and each is replaced with this call's value.
        var xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ImportacaoXml", "Dados", debito ? "nfe-debito.xml" : "nfe-credito.xml"))
            .Replace("CHAVE_DOCUMENTO", chave).Replace("CHAVE_REFERENCIADA", chaveReferenciada).Replace("CNPJ_FILIAL", cnpjFilial)
            .Replace("CNPJ_EMITENTE", cnpjEmitente).Replace("EAN_ITEM_1", ean1).Replace("EAN_ITEM_2", ean2).Replace("UNIDADE", unidade);

        using var db = BancoDeTestes.NovoContexto();
        db.Filiais.Add(new Filial { Oid = oid, CodigoFilial = "01", Nome = "Filial 01", Empresa = new Empresa { Oid = oid, Nome = "Empresa" } });
        db.TPOs.Add(new TPO { Oid = oid + 1, HierarquiaNumero = hierarquia, AceitaLancamento = true });
        db.Aditivos.Add(new Aditivo { ItemOid = oid + 2, ValorTexto = (oid + 1).ToString(), DadoAdicional = new DadoAdicional { Oid = oid + 3, Valor = "TPO_PADRAO_IMPORTACAO_NFE_DEBITO" } });
        // Only the debit note refers to an exit note. That note gets a real order number so the
        // reference row checked later can point at it. The credit note keeps 0.
        int referenciada = debito ? GravarNotaFiscalImportadaXml.ObterProximoNumeroOrdem(db) : 0;
        if (debito)
            db.NotasFiscaisSaidas.Add(new NotaFiscalSaida { NumeroOrdem = referenciada, NumeroNota = "000400", Serie = "1", ComplementoNotaFiscalSaida = new ComplementoNotaFiscalSaida { ChaveDeAcessoNFe = chaveReferenciada } });
        db.SaveChanges();
        db.Database.ExecuteSql($"UPDATE FILIALCAD SET CGC = {cnpjFilial.FormatarCNPJ()} WHERE OID = {oid}");
        // ExecuteSqlRaw is used because the table name varies. The doubled braces survive
        // interpolation as {0} and {1}, so the oid and the CNPJ still go as parameters.
        if (emitenteCadastrado)
            db.Database.ExecuteSqlRaw($"INSERT INTO {(debito ? "FORNECEDOR_R" : "CLIENTE_R")} (OID, NOME, IDENTIFICADOR) VALUES ({{0}}, 'Emitente', {{1}})", oid + 2, cnpjEmitente.FormatarCNPJ());
        db.Database.ExecuteSql($"INSERT INTO TPO_R (OID, HIERARQUIANUMERO, HIERARQUIAMASCARA, NOME, ACEITALANCAMENTO) VALUES ({oid + 1}, {hierarquia}, {hierarquia}, 'Importação de nota', 1)");
        db.Database.ExecuteSql($"INSERT INTO DESCENDENCIATPO (RSUB, RSUPER, NIVEL) VALUES ({oid + 1}, {oid + 1}, 0)");
        // The second row's value follows the note's finNFe: "6" for a debit note and "5" for a
        // credit note.
        foreach (var (integracao, valor) in new[] { (TpOIntegracao.INTEGRARFATURAMENTO, "S"), (37579, debito ? "6" : "5"), (TpOIntegracao.INTEGRARLIVROSFISCAIS, "S"), (19275, "1"), (TpOIntegracao.CONTABILIDADEGERAL, "N") })
            db.Database.ExecuteSql($"INSERT INTO TPOINTERFERENCIA (RTPO, RTPOINTEGRACAO, VALOR) VALUES ({oid + 1}, {integracao}, {valor})");
        // The unit symbol is the one that replaced UNIDADE in the XML.
        db.Database.ExecuteSql($"INSERT INTO UNIDADE_R (OID, SIMBOLO, NOME) VALUES ({oid}, {unidade}, 'Unidade')");
        // Each product uses the first five digits of its EAN as its code and the full EAN as
        // CODINTERNO.
        db.Database.ExecuteSql($"INSERT INTO LISTAGEMPRODUTOCAD_V (CODPRO, DV, DESCR, CODINTERNO, UNID1, ORIGEM, CF) VALUES ({ean1[..5]}, '1', 'Juros', {ean1}, {unidade}, '0', '1'), ({ean2[..5]}, '2', 'Multa', {ean2}, {unidade}, '0', '1')");
        return new Documento("55", debito ? "6" : "5", xml, chave, oid + 1, referenciada);
    }

    /// <summary>The document's pending row, as an earlier import left it: its file (in a new import folder) or its text.</summary>
    private static (int Id, string Arquivo) NovaPendencia(Documento documento, bool doArquivo, params ImportacaoXmlNfPendenciaDetalhe[] detalhes)
    {
        // Stays null when the XML is kept as text.
        string arquivo = null;
        if (doArquivo)
        {
            // Each call gets its own temporary folder, so the "Importadas" subfolder checked later
            // holds only this file.
            arquivo = Path.Combine(Directory.CreateTempSubdirectory("importacao-xml-").FullName, documento.Chave + ".xml");
            File.WriteAllText(arquivo, documento.Xml);
        }

        using var db = BancoDeTestes.NovoContexto();
        var pendencia = new ImportacaoXmlNfPendencia
        {
            TipoNota = "E", NumeroNota = "000501", Serie = "1", DataImportacao = DateTime.Now, DataEmissao = DateTime.Today, CodigoFilial = "01",
            Finalidade = documento.Finalidade, ModeloNF = documento.Modelo, ChaveAcesso = documento.Chave,
            TextoXml = doArquivo ? "" : documento.Xml, ArquivoXml = arquivo
        };
        db.ImportacaoXmlNfPendencias.Add(pendencia);
        // This first save assigns the Id that the details need. With no details, AddRange adds
        // nothing.
        db.SaveChanges();
        foreach (var detalhe in detalhes)
            detalhe.ImportacaoXmlNfPendenciaId = pendencia.Id;
        db.ImportacaoXmlNfPendenciaDetalhes.AddRange(detalhes);
        db.SaveChanges();
        return (pendencia.Id, arquivo);
    }

    private async Task<JsonElement> Reprocessar(int idPendencia, HttpStatusCode esperado = HttpStatusCode.OK)
    {
        var resposta = await _api.PostAsJsonAsync(Rota, new ReprocessarImportacaoXmlNotaFiscalInput { IdPendenciaXml = idPendencia, ModoAutomatico = true });
        var corpo = await resposta.Content.ReadAsStringAsync();
        // The response body is the failure message, so a wrong status shows what the API answered.
        Assert.True(esperado == resposta.StatusCode, corpo);
        return JsonDocument.Parse(corpo).RootElement;
    }

    /// <summary>
    /// Covers a debit note read from a file and a credit note read from text.
    /// </summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task Nota_de_debito_ou_de_credito_reprocessada_fica_gravada_com_itens_e_tributos_e_fecha_a_pendencia(bool debito, bool doArquivo)
    {
        var documento = NovaNFe(debito);
        var (id, arquivo) = NovaPendencia(documento, doArquivo);

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("importacaoComSucesso").GetBoolean(), saida.ToString());
        int numeroOrdem = saida.GetProperty("numeroDeOrdemGerado").GetInt32();
        using var db = BancoDeTestes.NovoContexto();
        if (debito)
        {
            var nota = db.NotasFiscaisEntradas.Include(n => n.ItensNota).Single(n => n.NumeroOrdem == numeroOrdem);
            // The note stores the TpO's hierarchy, so the TpO is found by that hierarchy to
            // compare oids.
            Assert.Equal((documento.OidTpO, "5949", 150m), (db.TPOs.Single(t => t.HierarquiaNumero == nota.TPO).Oid, nota.CFOP, nota.ValorContabil));
            Assert.Equal(["00001", "00002"], nota.ItensNota.OrderBy(i => i.Item).Select(i => i.Item));
            Assert.Equal(2, db.Set<ItemNotaFiscalEntradaComplemento>().Count(c => c.NumeroOrdem == numeroOrdem));
            Assert.Equal(documento.Chave, db.ComplementosNotaFiscalEntrada.Single(c => c.NumeroOrdem == numeroOrdem).ChaveDeAcessoNFe);
            Assert.Equal(documento.NumOrdReferenciada, db.Set<ReferenciaNotaFiscalComplementar>().Single(r => r.NumeroOrdemNFComplementar == numeroOrdem).NumeroOrdemSaida);
        }
        else
        {
            // A credit note is written as an exit note, not an entry note.
            var nota = db.NotasFiscaisSaidas.Include(n => n.ItensNota).Single(n => n.NumeroOrdem == numeroOrdem);
            Assert.Equal(("5949", 150m), (nota.Cfop, nota.ValorContabil));
            Assert.Equal(2, nota.ItensNota.Count);
            Assert.Equal(2, db.Set<ItemNotaFiscalSaidaComplemento>().Count(c => c.NumeroOrdem == numeroOrdem));
            Assert.Equal(documento.Chave, db.ComplementosNotaFiscalSaida.Single(c => c.NumeroOrdem == numeroOrdem).ChaveDeAcessoNFe);
        }

        // CBS of 0.90 and 0.45 on the two items add up to the note's total of 1.35.
        Assert.Equal([0.90m, 0.45m], db.DadosItensTributos.Where(t => t.NumeroDeOrdem == numeroOrdem).OrderBy(t => t.NumeroItem).Select(t => t.ValorCBS));
        Assert.Equal(1.35m, db.DadosNotasTributos.Single(t => t.NumeroDeOrdem == numeroOrdem).TotalCBS);
        var pendencia = db.ImportacaoXmlNfPendencias.Single(p => p.Id == id);
        Assert.Equal(numeroOrdem, pendencia.NumeroOrdem);
        Assert.NotNull(pendencia.ResolvidoEm);
        if (doArquivo)
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(arquivo)!, "Importadas", Path.GetFileName(arquivo))));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Fornecedor_desconhecido_deixa_o_documento_pendente_com_esse_item(bool tpoEscolhido)
    {
        // Without a TpO chosen on an earlier run, the TpO waits for the supplier.
        var documento = NovaNFe(debito: true, emitenteCadastrado: false);
        // Here the TPO detail has a solution but no ResolvidoEm.
        var detalhes = tpoEscolhido ? [new ImportacaoXmlNfPendenciaDetalhe { TipoPendencia = "TPO", Solucao = documento.OidTpO.ToString() }] : Array.Empty<ImportacaoXmlNfPendenciaDetalhe>();
        var (id, _) = NovaPendencia(documento, doArquivo: false, detalhes);

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("aguardandoResolverPendencias").GetBoolean(), saida.ToString());
        using var db = BancoDeTestes.NovoContexto();
        Assert.Equal(tpoEscolhido ? ["FORNECEDOR", "TPO"] : new[] { "FORNECEDOR" }, db.ImportacaoXmlNfPendenciaDetalhes.Where(d => d.ImportacaoXmlNfPendenciaId == id).Select(d => d.TipoPendencia).OrderBy(t => t));
        Assert.Null(db.ImportacaoXmlNfPendencias.Single(p => p.Id == id).ResolvidoEm);
        Assert.False(db.ComplementosNotaFiscalEntrada.Any(c => c.ChaveDeAcessoNFe == documento.Chave));
    }

    [Fact]
    public async Task Fornecedor_escolhido_que_nao_existe_mais_volta_a_ser_um_so_item_pendente()
    {
        var documento = NovaNFe(debito: true, emitenteCadastrado: false);
        // OidTpO is oid + 1, so the solution is oid + 2. NovaNFe would have given that oid to the
        // supplier, but emitenteCadastrado false inserted no supplier row.
        var (id, _) = NovaPendencia(documento, doArquivo: false, new ImportacaoXmlNfPendenciaDetalhe { TipoPendencia = "FORNECEDOR", Solucao = (documento.OidTpO + 1).ToString() });

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("aguardandoResolverPendencias").GetBoolean(), saida.ToString());
        using var db = BancoDeTestes.NovoContexto();
        // The stale choice is replaced, and a single FORNECEDOR detail remains.
        Assert.Equal("FORNECEDOR", Assert.Single(db.ImportacaoXmlNfPendenciaDetalhes.Where(d => d.ImportacaoXmlNfPendenciaId == id)).TipoPendencia);
    }

    [Fact]
    public async Task Arquivo_que_nao_existe_mais_responde_com_a_mensagem_do_codigo()
    {
        var documento = NovaNFe(debito: true);
        var (id, arquivo) = NovaPendencia(documento, doArquivo: true);
        // The pending row still points at the file after it is deleted.
        File.Delete(arquivo);

        var erro = await Reprocessar(id, HttpStatusCode.BadRequest);

        Assert.Contains($"Arquivo XML não encontrado", erro.GetProperty("mensagem").GetString());
        // The message quotes the missing path in brackets.
        Assert.Contains($"[{arquivo}]", erro.GetProperty("mensagem").GetString());
    }
}
