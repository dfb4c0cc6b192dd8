/*
 * Adds the non-NF-e models to the partial ReprocessarTests. NovoDocumento prepares a sample XML
 * with fresh values, plus every row that importing it reads. NovaPendencia and Reprocessar, from
 * the other part of the class, store the XML text as a pending row and post it in automatic mode.
 * Successful runs are checked through the entry note and its complement, the tax totals, the CFOP
 * lines, the payables and the pending row. Runs that must wait are checked through the detail
 * types left behind, and by confirming that nothing was written under the key.
 */
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.Tests.Dados;
using GalraRo.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.ImportacaoXml;

/// <summary>
/// Reprocessing, from the XML text its pending row keeps, an NFS-e, a water (NFAg), a communication (NFCom) and an
/// energy (NF3e) document. The documents are 002's samples (tests/Utilitarios/Dados) with new keys and CNPJs.
/// </summary>
public partial class ReprocessarTests
{
    /// <summary>
    /// Oid of the shared DadoAdicional under which the NFS-e setting is stored. It is inserted only
    /// once for the whole database.
    /// </summary>
    private const int ADITIVO_TPO_NFSE_FORNECEDOR = 41950;

    // Sample, its key, issuer CNPJ, model as the pending row keeps it, and the setting with the supplier's TpO.
    private static readonly Dictionary<string, (string Chave, string Cnpj, string Modelo, string Parametro)> Amostras = new()
    {
        ["nfse"] = ("35503082212345678000195000000000004224051234567890", "12345678000195", "SE", null!),
        ["nfag"] = ("35240544555666000177750010000031001000031009", "44555666000177", "75", "TPO_IMPORTACAO_NFAG"),
        ["nfcom"] = ("35240533444555000166620010000078901000078905", "33444555000166", "62", "TPO_IMPORTACAO_NFCOM"),
        ["nf3e"] = ("35240522333444000155660010000045601000045601", "22333444000155", "66", "TPO_IMPORTACAO_NF3E"),
    };

    /// <summary>
    /// The sample with new key and CNPJs, and what importing it reads: branch 01 with the recipient's CNPJ, the issuer as
    /// supplier (unless told otherwise) with its TpO setting, that TpO (billing, books, payables; for NFS-e its model),
    /// and for the NFS-e the standard text of its NBS code.
    /// </summary>
    private static Documento NovoDocumento(string amostra, bool fornecedorCadastrado = true)
    {
        // An unknown sample name throws KeyNotFoundException.
        var (chaveAmostra, cnpjAmostra, modelo, parametro) = Amostras[amostra];
        int oid = Random.Shared.Next(100_000_000, 2_000_000_000);
        // Digitos keeps the sample key's own length. The hierarchy "1." plus eight random digits
        // makes this TpO's hierarchy unique.
        string chave = Digitos(chaveAmostra.Length), cnpjFilial = Digitos(14), cnpjEmitente = Digitos(14), nbs = Digitos(9), hierarquia = "1." + Digitos(8);
        // Each literal of the sample is replaced with the fresh value next to it, so the stored
        // key and CNPJs are new on every run.
        var xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Utilitarios", "Dados", amostra + ".xml"))
            .Replace(chaveAmostra, chave).Replace(cnpjAmostra, cnpjEmitente).Replace("98765432000110", cnpjFilial).Replace("115013000", nbs);

        using var db = BancoDeTestes.NovoContexto();
        db.Filiais.Add(new Filial { Oid = oid, CodigoFilial = "01", Nome = "Filial 01", Empresa = new Empresa { Oid = oid, Nome = "Empresa" } });
        // The TpO takes oid + 1. Below, the Aditivo's ItemOid oid + 2 is the supplier's oid and
        // its ValorTexto is this TpO's oid, which ties the supplier to its TpO.
        db.TPOs.Add(new TPO { Oid = oid + 1, HierarquiaNumero = hierarquia, AceitaLancamento = true });
        if (parametro != null)
            db.Aditivos.Add(new Aditivo { ItemOid = oid + 2, ValorTexto = (oid + 1).ToString(), DadoAdicional = new DadoAdicional { Oid = oid + 3, Valor = parametro } });
        else
        {
            // The oid is fixed, so the row is added only when missing. Inserting it again would
            // clash.
            if (!db.Set<DadoAdicional>().Any(d => d.Oid == ADITIVO_TPO_NFSE_FORNECEDOR))
                db.Add(new DadoAdicional { Oid = ADITIVO_TPO_NFSE_FORNECEDOR, Valor = "TpO da NFS-e do fornecedor" });
            db.Aditivos.Add(new Aditivo { ItemOid = oid + 2, DadoAdicionalOid = ADITIVO_TPO_NFSE_FORNECEDOR, ValorTexto = (oid + 1).ToString() });
            // The product code is the first five digits of the NBS code. The full code links the
            // standard text to the service.
            db.TextosPadrao.Add(new TextoPadrao { CodigoProduto = nbs[..5], CodigoNBS = nbs, Unidade1 = "UN", CodigoClassificacaoFiscal = "1" });
        }
        // The raw statements below run only after this save, because the UPDATE looks up the
        // branch by the oid just saved.
        db.SaveChanges();
        db.Database.ExecuteSql($"UPDATE FILIALCAD SET CGC = {cnpjFilial.FormatarCNPJ()} WHERE OID = {oid}");
        // With fornecedorCadastrado false no supplier row exists, so the import cannot find the
        // issuer.
        if (fornecedorCadastrado)
            db.Database.ExecuteSql($"INSERT INTO FORNECEDOR_R (OID, NOME, IDENTIFICADOR) VALUES ({oid + 2}, 'Fornecedor', {cnpjEmitente.FormatarCNPJ()})");
        db.Database.ExecuteSql($"INSERT INTO TPO_R (OID, HIERARQUIANUMERO, HIERARQUIAMASCARA, NOME, ACEITALANCAMENTO) VALUES ({oid + 1}, {hierarquia}, {hierarquia}, 'Importação', 1)");
        // A level-0 row that makes the TpO its own descendant.
        db.Database.ExecuteSql($"INSERT INTO DESCENDENCIATPO (RSUB, RSUPER, NIVEL) VALUES ({oid + 1}, {oid + 1}, 0)");
        foreach (var (integracao, valor) in new[] { (TpOIntegracao.INTEGRARFATURAMENTO, "S"), (TpOIntegracao.INTEGRARLIVROSFISCAIS, "S"), (TpOIntegracao.INTEGRARCONTAPAGAR, "S"), (19275, "1"), (TpOIntegracao.CONTABILIDADEGERAL, "N"), (38152, "SE") })
            db.Database.ExecuteSql($"INSERT INTO TPOINTERFERENCIA (RTPO, RTPOINTEGRACAO, VALOR) VALUES ({oid + 1}, {integracao}, {valor})");
        // Finalidade is empty for these models. OidTpO lets the tests put the chosen TpO in a
        // detail.
        return new Documento(modelo, "", xml, chave, oid + 1);
    }

    [Theory]
    [InlineData("nfag", "1556", 150)]
    [InlineData("nfcom", "1303", 150)]
    [InlineData("nf3e", "1253", 350)]
    public async Task Conta_de_agua_comunicacao_ou_energia_reprocessada_fica_gravada_e_fecha_a_pendencia(string amostra, string cfop, decimal valor)
    {
        var documento = NovoDocumento(amostra);
        // doArquivo: false stores the XML in the pending row's text, not in a file.
        var (id, _) = NovaPendencia(documento, doArquivo: false);

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("importacaoComSucesso").GetBoolean(), saida.ToString());
        int numeroOrdem = saida.GetProperty("numeroDeOrdemGerado").GetInt32();
        using var db = BancoDeTestes.NovoContexto();
        var nota = db.NotasFiscaisEntradas.Single(n => n.NumeroOrdem == numeroOrdem);
        Assert.Equal((documento.Modelo, cfop, valor), (nota.ModeloNF, nota.CFOP, nota.ValorContabil));
        Assert.Equal(documento.Chave, db.ComplementosNotaFiscalEntrada.Single(c => c.NumeroOrdem == numeroOrdem).ChaveDeAcessoNFe);
        Assert.Equal(valor, db.DadosNotasTributos.Single(t => t.NumeroDeOrdem == numeroOrdem).TotalNotaFiscal);
        // Exactly one CFOP line for this note number and supplier.
        Assert.Single(db.NotasFiscaisEntradasCfo.Where(l => l.NumeroNota == nota.NumeroNota && l.OidFornecedor == nota.OidFornecedor));
        Assert.Single(db.DocumentosDeOrigemAPagar.Where(d => d.FornecedorOid == nota.OidFornecedor && d.ValorNaMoeda1 == valor));
        // The payable must carry a bar code.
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
        // The earlier FORNECEDOR detail is replaced. After the run only a CONTAPAGAR detail
        // remains, and the pending row gets its NumeroOrdem but stays open.
        var (id, _) = NovaPendencia(documento, doArquivo: false, new ImportacaoXmlNfPendenciaDetalhe { TipoPendencia = "FORNECEDOR", Mensagem = "Não foi encontrado fornecedor" });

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
        // The NFS-e key is stored in DadosNotaNFSe through the document of origin, found by the
        // note's supplier.
        Assert.Equal(documento.Chave, db.Set<DadosNotaNFSe>().Single(d => d.OidDocDeOrigem == docDeOrigem.Oid).ChaveDeAcesso);
        var pendencia = db.ImportacaoXmlNfPendencias.Single(p => p.Id == id);
        Assert.Equal((numeroOrdem, (DateTime?)null), (pendencia.NumeroOrdem, pendencia.ResolvidoEm));
        Assert.Equal(["CONTAPAGAR"], db.ImportacaoXmlNfPendenciaDetalhes.Where(d => d.ImportacaoXmlNfPendenciaId == id).Select(d => d.TipoPendencia));
    }

    [Theory]
    [InlineData("nfag", true)]
    [InlineData("nfag", false)]
    [InlineData("nfcom", false)]
    [InlineData("nf3e", false)]
    public async Task Conta_de_agua_comunicacao_ou_energia_de_fornecedor_desconhecido_fica_pendente_com_esse_item(string amostra, bool tpoEscolhido)
    {
        // Without a TpO chosen on an earlier run, the TpO waits for the supplier.
        var documento = NovoDocumento(amostra, fornecedorCadastrado: false);
        // With tpoEscolhido, a TPO detail already resolved on an earlier run is kept next to the
        // new FORNECEDOR detail.
        var detalhes = tpoEscolhido ? [new ImportacaoXmlNfPendenciaDetalhe { TipoPendencia = "TPO", Solucao = documento.OidTpO.ToString(), ResolvidoEm = DateTime.Now }] : Array.Empty<ImportacaoXmlNfPendenciaDetalhe>();
        var (id, _) = NovaPendencia(documento, doArquivo: false, detalhes);

        var saida = await Reprocessar(id);

        Assert.True(saida.GetProperty("aguardandoResolverPendencias").GetBoolean(), saida.ToString());
        using var db = BancoDeTestes.NovoContexto();
        // The types are sorted, so the comparison does not depend on the order of insertion.
        Assert.Equal(tpoEscolhido ? ["FORNECEDOR", "TPO"] : new[] { "FORNECEDOR" }, db.ImportacaoXmlNfPendenciaDetalhes.Where(d => d.ImportacaoXmlNfPendenciaId == id).Select(d => d.TipoPendencia).OrderBy(t => t));
        Assert.Null(db.ImportacaoXmlNfPendencias.Single(p => p.Id == id).ResolvidoEm);
        // No entry-note complement was written under this key.
        Assert.False(db.ComplementosNotaFiscalEntrada.Any(c => c.ChaveDeAcessoNFe == documento.Chave));
    }
}
