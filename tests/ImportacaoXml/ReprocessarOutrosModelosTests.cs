using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Enterprise.Models;
using Enterprise.Tests.Dados;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais;
using GalraRo.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.ImportacaoXml;

/// <summary>
/// Reprocessing, from the XML text its pending row keeps, an NFS-e, a water (NFAg), a communication (NFCom) and an
/// energy (NF3e) document through the running API on PostgreSQL. The documents are 002's samples (tests/Utilitarios/Dados)
/// with new keys and CNPJs.
/// </summary>
public class ReprocessarOutrosModelosTests : IClassFixture<WebApplicationFactory<Program>>
{
    private const string Rota = "api/ImportacaoXmlNotasFiscais/reprocessarImportacaoXmlNotaFiscal";
    private const int ADITIVO_TPO_NFSE_FORNECEDOR = 41950;
    private readonly HttpClient _api;

    public ReprocessarOutrosModelosTests(WebApplicationFactory<Program> fabrica)
    {
        _api = fabrica.CreateClient();
        // User 1 of stubs/usuarios-token.txt, authorised on branch 01.
        _api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "token-desenvolvimento");
    }

    // Sample, its key, issuer CNPJ, model as the pending row keeps it, and the setting with the supplier's TpO.
    private static readonly Dictionary<string, (string Chave, string Cnpj, string Modelo, string Parametro)> Amostras = new()
    {
        ["nfse"] = ("35503082212345678000195000000000004224051234567890", "12345678000195", "SE", null!),
        ["nfag"] = ("35240544555666000177750010000031001000031009", "44555666000177", "75", "TPO_IMPORTACAO_NFAG"),
        ["nfcom"] = ("35240533444555000166620010000078901000078905", "33444555000166", "62", "TPO_IMPORTACAO_NFCOM"),
        ["nf3e"] = ("35240522333444000155660010000045601000045601", "22333444000155", "66", "TPO_IMPORTACAO_NF3E"),
    };

    private record Documento(string Modelo, string Xml, string Chave, int OidTpO);

    private static string Digitos(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => Random.Shared.Next(10)));

    /// <summary>
    /// The sample with new key and CNPJs, and what importing it reads: branch 01 with the recipient's CNPJ, the issuer as
    /// supplier (unless told otherwise) with its TpO setting, that TpO (billing, books, payables; for NFS-e its model),
    /// and for the NFS-e the standard text of its NBS code.
    /// </summary>
    private static Documento NovoDocumento(string amostra, bool fornecedorCadastrado = true)
    {
        var (chaveAmostra, cnpjAmostra, modelo, parametro) = Amostras[amostra];
        int oid = Random.Shared.Next(100_000_000, 2_000_000_000);
        string chave = Digitos(chaveAmostra.Length), cnpjFilial = Digitos(14), cnpjEmitente = Digitos(14), nbs = Digitos(9), hierarquia = "1." + Digitos(8);
        var xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Utilitarios", "Dados", amostra + ".xml"))
            .Replace(chaveAmostra, chave).Replace(cnpjAmostra, cnpjEmitente).Replace("98765432000110", cnpjFilial).Replace("115013000", nbs);

        using var db = BancoDeTestes.NovoContexto();
        db.Filiais.Add(new Filial { Oid = oid, CodigoFilial = "01", Nome = "Filial 01", Empresa = new Empresa { Oid = oid, Nome = "Empresa" } });
        db.TPOs.Add(new TPO { Oid = oid + 1, HierarquiaNumero = hierarquia, AceitaLancamento = true });
        if (parametro != null)
            db.Aditivos.Add(new Aditivo { ItemOid = oid + 2, ValorTexto = (oid + 1).ToString(), DadoAdicional = new DadoAdicional { Oid = oid + 3, Valor = parametro } });
        else
        {
            if (!db.Set<DadoAdicional>().Any(d => d.Oid == ADITIVO_TPO_NFSE_FORNECEDOR))
                db.Add(new DadoAdicional { Oid = ADITIVO_TPO_NFSE_FORNECEDOR, Valor = "TpO da NFS-e do fornecedor" });
            db.Aditivos.Add(new Aditivo { ItemOid = oid + 2, DadoAdicionalOid = ADITIVO_TPO_NFSE_FORNECEDOR, ValorTexto = (oid + 1).ToString() });
            db.TextosPadrao.Add(new TextoPadrao { CodigoProduto = nbs[..5], CodigoNBS = nbs, Unidade1 = "UN", CodigoClassificacaoFiscal = "1" });
        }
        db.SaveChanges();
        db.Database.ExecuteSql($"UPDATE FILIALCAD SET CGC = {cnpjFilial.FormatarCNPJ()} WHERE OID = {oid}");
        if (fornecedorCadastrado)
            db.Database.ExecuteSql($"INSERT INTO FORNECEDOR_R (OID, NOME, IDENTIFICADOR) VALUES ({oid + 2}, 'Fornecedor', {cnpjEmitente.FormatarCNPJ()})");
        db.Database.ExecuteSql($"INSERT INTO TPO_R (OID, HIERARQUIANUMERO, HIERARQUIAMASCARA, NOME, ACEITALANCAMENTO) VALUES ({oid + 1}, {hierarquia}, {hierarquia}, 'Importação', 1)");
        db.Database.ExecuteSql($"INSERT INTO DESCENDENCIATPO (RSUB, RSUPER, NIVEL) VALUES ({oid + 1}, {oid + 1}, 0)");
        foreach (var (integracao, valor) in new[] { (16100, "S"), (16101, "S"), (16130, "S"), (19275, "1"), (8987, "N"), (38152, "SE") })
            db.Database.ExecuteSql($"INSERT INTO TPOINTERFERENCIA (RTPO, RTPOINTEGRACAO, VALOR) VALUES ({oid + 1}, {integracao}, {valor})");
        return new Documento(modelo, xml, chave, oid + 1);
    }

    /// <summary>The document's pending row with its XML text, as an earlier import left it.</summary>
    private static int NovaPendencia(Documento documento, params ImportacaoXmlNfPendenciaDetalhe[] detalhes)
    {
        using var db = BancoDeTestes.NovoContexto();
        var pendencia = new ImportacaoXmlNfPendencia
        {
            TipoNota = "E", NumeroNota = "000001", Serie = "1", DataImportacao = DateTime.Now, DataEmissao = DateTime.Today, CodigoFilial = "01",
            Finalidade = "", ModeloNF = documento.Modelo, ChaveAcesso = documento.Chave, TextoXml = documento.Xml
        };
        db.ImportacaoXmlNfPendencias.Add(pendencia);
        db.SaveChanges();
        foreach (var detalhe in detalhes)
            detalhe.ImportacaoXmlNfPendenciaId = pendencia.Id;
        db.ImportacaoXmlNfPendenciaDetalhes.AddRange(detalhes);
        db.SaveChanges();
        return pendencia.Id;
    }

    private async Task<JsonElement> Reprocessar(int idPendencia)
    {
        var resposta = await _api.PostAsJsonAsync(Rota, new ReprocessarImportacaoXmlNotaFiscalInput { IdPendenciaXml = idPendencia, ModoAutomatico = true });
        var corpo = await resposta.Content.ReadAsStringAsync();
        Assert.True(resposta.IsSuccessStatusCode, corpo);
        return JsonDocument.Parse(corpo).RootElement;
    }

    [Theory]
    [InlineData("nfag", "1556", 150)]
    [InlineData("nfcom", "1303", 150)]
    [InlineData("nf3e", "1253", 350)]
    public async Task Conta_de_agua_comunicacao_ou_energia_reprocessada_fica_gravada_e_fecha_a_pendencia(string amostra, string cfop, decimal valor)
    {
        var documento = NovoDocumento(amostra);
        int id = NovaPendencia(documento);

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("importacaoComSucesso").GetBoolean(), saida.ToString());
        int numeroOrdem = saida.GetProperty("numeroDeOrdemGerado").GetInt32();
        using var db = BancoDeTestes.NovoContexto();
        var nota = db.NotasFiscaisEntradas.Single(n => n.NumeroOrdem == numeroOrdem);
        Assert.Equal((documento.Modelo, cfop, valor), (nota.ModeloNF, nota.CFOP, nota.ValorContabil));
        Assert.Equal(documento.Chave, db.ComplementosNotaFiscalEntrada.Single(c => c.NumeroOrdem == numeroOrdem).ChaveDeAcessoNFe);
        Assert.Equal(valor, db.DadosNotasTributos.Single(t => t.NumeroDeOrdem == numeroOrdem).TotalNotaFiscal);
        Assert.Single(db.NotasFiscaisEntradasCfo.Where(l => l.NumeroNota == nota.NumeroNota && l.OidFornecedor == nota.OidFornecedor));
        Assert.Single(db.DocumentosDeOrigemAPagar.Where(d => d.FornecedorOid == nota.OidFornecedor && d.ValorNaMoeda1 == valor));
        Assert.Single(db.ContasAPagar.Where(c => c.FornecedorOid == nota.OidFornecedor && c.ValorNaMoeda1 == valor && c.CodigoBarra != null));
        var pendencia = db.ImportacaoXmlNfPendencias.Single(p => p.Id == id);
        Assert.Equal(numeroOrdem, pendencia.NumeroOrdem);
        Assert.NotNull(pendencia.ResolvidoEm);
    }

    [Fact]
    public async Task NFSe_reprocessada_fica_gravada_com_o_item_de_servico_e_a_pendencia_espera_a_conta_a_pagar()
    {
        // The document was pending because its supplier was unknown; it is known now.
        var documento = NovoDocumento("nfse");
        int id = NovaPendencia(documento, new ImportacaoXmlNfPendenciaDetalhe { TipoPendencia = "FORNECEDOR", Mensagem = "Não foi encontrado fornecedor" });

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("importacaoComSucesso").GetBoolean(), saida.ToString());
        int numeroOrdem = saida.GetProperty("numeroDeOrdemGerado").GetInt32();
        using var db = BancoDeTestes.NovoContexto();
        var nota = db.NotasFiscaisEntradas.Include(n => n.ItensNota).Single(n => n.NumeroOrdem == numeroOrdem);
        Assert.Equal(("SE", 1000m, 40m), (nota.ModeloNF, nota.ValorContabil, nota.ValorISS));
        var item = Assert.Single(nota.ItensNota);
        Assert.Equal(("00001", 1000m), (item.Item, item.PrecoTotal));
        Assert.Equal(5m, db.Set<ItemNotaFiscalEntradaComplemento>().Single(c => c.NumeroOrdem == numeroOrdem).AliquotaISS);
        var docDeOrigem = db.DocumentosDeOrigemAPagar.Single(d => d.FornecedorOid == nota.OidFornecedor);
        Assert.Equal(documento.Chave, db.Set<DadosNotaNFSe>().Single(d => d.OidDocDeOrigem == docDeOrigem.Oid).ChaveDeAcesso);
        var pendencia = db.ImportacaoXmlNfPendencias.Single(p => p.Id == id);
        Assert.Equal((numeroOrdem, (DateTime?)null), (pendencia.NumeroOrdem, pendencia.ResolvidoEm));
        Assert.Equal(["CONTAPAGAR"], db.ImportacaoXmlNfPendenciaDetalhes.Where(d => d.ImportacaoXmlNfPendenciaId == id).Select(d => d.TipoPendencia));
    }

    [Theory]
    [InlineData("nfse")]
    [InlineData("nfag")]
    [InlineData("nfcom")]
    [InlineData("nf3e")]
    public async Task Fornecedor_desconhecido_deixa_o_documento_pendente_com_esse_item(string amostra)
    {
        // The TpO was chosen on an earlier run: without it an unknown supplier has no TpO setting to read and the import fails.
        var documento = NovoDocumento(amostra, fornecedorCadastrado: false);
        int id = NovaPendencia(documento, new ImportacaoXmlNfPendenciaDetalhe { TipoPendencia = "TPO", Solucao = documento.OidTpO.ToString(), ResolvidoEm = DateTime.Now });

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("aguardandoResolverPendencias").GetBoolean(), saida.ToString());
        using var db = BancoDeTestes.NovoContexto();
        Assert.Equal(["FORNECEDOR", "TPO"], db.ImportacaoXmlNfPendenciaDetalhes.Where(d => d.ImportacaoXmlNfPendenciaId == id).Select(d => d.TipoPendencia).OrderBy(t => t));
        Assert.Null(db.ImportacaoXmlNfPendencias.Single(p => p.Id == id).ResolvidoEm);
        Assert.False(db.ComplementosNotaFiscalEntrada.Any(c => c.ChaveDeAcessoNFe == documento.Chave));
    }
}
