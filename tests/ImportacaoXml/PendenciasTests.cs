/*
 * Drives the pending-item routes of the XML import over HTTP. NovoCenario and NovaPendencia build
 * every test's own rows with random oids, codes and keys. Validar only checks proposed solutions,
 * while Resolver writes them. The tests then read the results back through fresh no-tracking
 * contexts, so they never see stale entities. The list test doesn't need the query to succeed: it
 * captures the command text from Npgsql's activity trace and asserts on the SQL that was built.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Tests.Dados;
using Enterprise.Tests.Web;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais;
using Enterprise.Utilitarios.NFeImporter.Contracts;
using GalraRo.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.ImportacaoXml;

/// <summary>
/// Pending items of an XML import, through the running API on PostgreSQL: check a solution, resolve it,
/// and the SQL text of the list (SQL Server's, which PostgreSQL can't run).
/// </summary>
[Collection("Web")]
public class PendenciasTests
{
    /// <summary>
    /// Each call appends the action name to this prefix.
    /// </summary>
    private const string Rota = "api/ImportacaoXmlNotasFiscais/";
    /// <summary>
    /// Kept unformatted. FormatarCNPJ gives the stored form, and the expected messages show it as
    /// 12.345.678/0001-95.
    /// </summary>
    private const string CnpjDocumento = "12345678000195";
    private readonly HttpClient _api;

    // User 1 of stubs/usuarios-token.txt, authorised on branch 01.
    public PendenciasTests(ApiWeb api) => _api = api.Cliente();

    /// <summary>
    /// Holds the pending row's id, the ids of its two details, the matching and the mismatching
    /// supplier oids, and the product code that exists.
    /// </summary>
    private record Cenario(int IdPendencia, int IdFornecedor, int IdProduto, int OidFornecedor, int OidOutroFornecedor, string CodPro);

    /// <summary>
    /// A pending NF-e of branch 01 with a supplier detail and a product detail (item 1), built by the
    /// importers' helper; a supplier with the document's CNPJ, one with another CNPJ and a product exist.
    /// </summary>
    private static Cenario NovoCenario()
    {
        // The range leaves room for oid + 1 below int.MaxValue.
        int oid = Random.Shared.Next(100_000_000, 2_000_000_000);
        // Five uppercase hex characters make a product code unlikely to clash with other tests.
        string codPro = Guid.NewGuid().ToString("N")[..5].ToUpper();
        using var db = BancoDeTestes.NovoContexto();
        // ExecuteSql with an interpolated string sends each interpolated value as a parameter. The
        // right supplier's CNPJ matches the document, and the other one's does not.
        db.Database.ExecuteSql($"INSERT INTO FORNECEDOR_R (OID, NOME, IDENTIFICADOR) VALUES ({oid}, 'Fornecedor certo', {CnpjDocumento.FormatarCNPJ()}), ({oid + 1}, 'Outro fornecedor', '11.111.111/0001-11')");
        db.Produtos.Add(new Produto { Codigo = codPro, DescricaoCurta = "Parafuso de teste" });
        // NovaPendencia saves at once, so pendencia.Id already exists when both details are linked
        // to it.
        var pendencia = NovaPendencia(db, "01");

        var fornecedor = ImportacaoXmlHelper.MontarPendenciaFornecedor(null, CnpjDocumento, "Fantasia", "Razão Social", null, null);
        // The product detail is item 1 of the document, and item 1 is the number the refusal
        // message quotes.
        var produto = ImportacaoXmlHelper.MontarPendenciaProduto(null, new ItemNFe { NumeroItem = 1, CodigoProduto = "X-1", Descricao = "Parafuso" }, CnpjDocumento);
        fornecedor.ImportacaoXmlNfPendenciaId = produto.ImportacaoXmlNfPendenciaId = pendencia.Id;
        db.ImportacaoXmlNfPendenciaDetalhes.AddRange(fornecedor, produto);
        db.SaveChanges();
        return new Cenario(pendencia.Id, fornecedor.Id, produto.Id, oid, oid + 1, codPro);
    }

    /// <summary>A pending NF-e of the given branch ('' when the recipient was no branch).</summary>
    private static ImportacaoXmlNfPendencia NovaPendencia(EnterpriseDBContext db, string codigoFilial)
    {
        // A fresh 32-character access key keeps each pending row distinct.
        var pendencia = new ImportacaoXmlNfPendencia
        {
            TipoNota = "E", NumeroNota = "1", Serie = "1", DataImportacao = DateTime.Now, DataEmissao = DateTime.Today,
            Finalidade = "1", CodigoFilial = codigoFilial, ModeloNF = "55", ChaveAcesso = Guid.NewGuid().ToString("N"), TextoXml = "<NFe/>", ArquivoXml = ""
        };
        db.ImportacaoXmlNfPendencias.Add(pendencia);
        db.SaveChanges();
        return pendencia;
    }

    /// <summary>
    /// Turns each (detail id, value) pair into a detail input in the given order. The message
    /// assertions depend on that order.
    /// </summary>
    private Task<HttpResponseMessage> Validar(int idPendencia, params (int Id, string Valor)[] solucoes)
        => _api.PostAsJsonAsync(Rota + "validarSolucaoPendenciaImportacaoXml", new ValidarSolucaoPendenciaImportacaoXmlInput
        {
            IdPendencia = idPendencia,
            DetalhesValidar = solucoes.Select(s => new DetalhePendenciaImportacaoXmlValidarInput { IdPendenciaDetalhe = s.Id, ValorParaSolucao = s.Valor }).ToList()
        });

    /// <summary>
    /// Same pairing as Validar, but into the input of the route that writes.
    /// </summary>
    private Task<HttpResponseMessage> Resolver(int idPendencia, params (int Id, string Valor)[] solucoes)
        => _api.PostAsJsonAsync(Rota + "resolverPendenciasImportacaoXml", new ResolverPendenciasImportacaoXmlInput
        {
            IdPendencia = idPendencia,
            Detalhes = solucoes.Select(s => new ResolverPendenciasImportacaoXmlDetalheInput { Id = s.Id, ValorParaSolucao = s.Valor }).ToList()
        });

    [Fact]
    public async Task Solucao_certa_passa_e_fecha_o_item_e_o_documento_fecha_com_o_ultimo()
    {
        var c = NovoCenario();

        // Both solutions are valid: an oid whose CNPJ is the document's, and a product code that
        // exists.
        var validacao = await (await Validar(c.IdPendencia, (c.IdFornecedor, c.OidFornecedor.ToString()), (c.IdProduto, c.CodPro)))
            .Content.ReadFromJsonAsync<ValidarSolucaoPendenciaImportacaoXmlOutput>();
        Assert.True(validacao!.Validado);

        // Resolving only the product leaves the supplier detail open, so the document is not yet
        // fully resolved.
        var primeira = await Resolver(c.IdPendencia, (c.IdProduto, c.CodPro));
        Assert.Equal(HttpStatusCode.OK, primeira.StatusCode);
        Assert.False((await primeira.Content.ReadFromJsonAsync<ResolverPendenciasImportacaoXmlOutput>())!.TotalmenteResolvido);
        using (var db = BancoDeTestes.NovoContexto())
        {
            var item = db.ImportacaoXmlNfPendenciaDetalhes.AsNoTracking().Single(d => d.Id == c.IdProduto);
            // ResolvidoPor records the signed-in user, who is user 1 here.
            Assert.Equal((c.CodPro, 1), (item.Solucao, item.ResolvidoPor));
            Assert.NotNull(item.ResolvidoEm);
            // The document keeps a null ResolvidoEm while any detail is still open.
            Assert.Null(db.ImportacaoXmlNfPendencias.AsNoTracking().Single(p => p.Id == c.IdPendencia).ResolvidoEm);
        }

        // Resolving the last open detail closes the document as well.
        var ultima = await Resolver(c.IdPendencia, (c.IdFornecedor, c.OidFornecedor.ToString()));
        Assert.True((await ultima.Content.ReadFromJsonAsync<ResolverPendenciasImportacaoXmlOutput>())!.TotalmenteResolvido);
        using (var db = BancoDeTestes.NovoContexto())
            Assert.NotNull(db.ImportacaoXmlNfPendencias.AsNoTracking().Single(p => p.Id == c.IdPendencia).ResolvidoEm);
    }

    [Fact]
    public async Task Solucao_errada_e_recusada_com_a_sua_mensagem_e_nada_se_grava()
    {
        var c = NovoCenario();
        // One wrong answer per detail: the other supplier's oid, whose CNPJ differs, and a product
        // code that no product has.
        var erradas = new[] { (c.IdFornecedor, c.OidOutroFornecedor.ToString()), (c.IdProduto, "ZZ#99") };

        var validacao = await (await Validar(c.IdPendencia, erradas)).Content.ReadFromJsonAsync<ValidarSolucaoPendenciaImportacaoXmlOutput>();
        Assert.False(validacao!.Validado);
        // Validation reports one message per wrong detail, in the order the details were sent.
        Assert.Equal(new[] { "Fornecedor inválido. Deve ser com CNPJ 12.345.678/0001-95.", "Código de produto informado para o item 1 não foi encontrado [ZZ#99]." },
                     validacao.Validacoes.Select(v => v.Mensagem));

        // Resolver refuses the same solutions with 400, and its message also names the id of the
        // failing detail.
        var resolucao = await Resolver(c.IdPendencia, erradas);
        Assert.Equal(HttpStatusCode.BadRequest, resolucao.StatusCode);
        var erro = await resolucao.Content.ReadFromJsonAsync<ErroSistema>();
        Assert.Contains($"Fornecedor inválido. Deve ser com CNPJ 12.345.678/0001-95. IdDetalhe: {c.IdFornecedor}", erro!.Mensagem);

        // Without a signed-in user nothing is resolved either.
        _api.DefaultRequestHeaders.Authorization = null;
        var semUsuario = await Resolver(c.IdPendencia, (c.IdProduto, c.CodPro));
        Assert.EndsWith("Não foi possível obter o OidUsuario através do Token.", (await semUsuario.Content.ReadFromJsonAsync<ErroSistema>())!.Mensagem);

        using var db = BancoDeTestes.NovoContexto();
        // Neither the refused call nor the unauthenticated call stamped ResolvidoEm on any detail
        // of the document.
        Assert.All(db.ImportacaoXmlNfPendenciaDetalhes.AsNoTracking().Where(d => d.ImportacaoXmlNfPendenciaId == c.IdPendencia), d => Assert.Null(d.ResolvidoEm));
    }

    [Fact]
    public async Task Lista_monta_o_SQL_so_com_os_filtros_informados_as_filiais_autorizadas_e_a_pagina()
    {
        // The list's SQL is SQL Server's ((NOLOCK), + on text): PostgreSQL refuses it, so the text sent is
        // read from Npgsql's trace of the command.
        var enviados = new List<string>();
        // Listens only to the Npgsql source. AllDataAndRecorded makes sure the activities are
        // created with their tags, and ActivityStopped collects the command text once each command
        // ends.
        using var ouvinte = new ActivityListener
        {
            ShouldListenTo = fonte => fonte.Name == "Npgsql",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStopped = a =>
            {
                // The filter on the FROM clause keeps only the list query and ignores the other
                // commands the request may run.
                if (a.GetTagItem("db.query.text") is string sql && sql.Contains("FROM ImportacaoXmlNfPendencia P"))
                    lock (enviados) enviados.Add(sql);
            }
        };
        // The listener is registered here and removed when the using declaration disposes it at
        // the end of the test.
        ActivitySource.AddActivityListener(ouvinte);

        var resposta = await _api.PostAsJsonAsync(Rota + "listarDocumentosImportacaoXml", new ListarDocumentosImportacaoXmlInput
        {
            TipoNota = "E", NumeroNota = "4321", NumeroPagina = 2, TamanhoPagina = 10, DataHoraConsulta = DateTime.Now, MostrarDetalhesDasPendencias = true
        });

        // The request fails with 400 because PostgreSQL rejects the SQL Server syntax. The command
        // was still sent and traced.
        Assert.Equal(HttpStatusCode.BadRequest, resposta.StatusCode);
        var sql = Assert.Single(enviados);
        // NumeroNota was given, so it filters both the pending rows and the notes as a parameter.
        // Serie and ChaveAcesso were not given, so they add no condition.
        Assert.Matches(@"AND P\.NumNota = @p\d+", sql);
        Assert.Matches(@"AND NF\.NumNota = @p\d+", sql);
        Assert.DoesNotContain("P.Serie =", sql);
        Assert.DoesNotContain("P.ChaveAcesso =", sql);
        // The user's authorised branches are written into the SQL as literals, together with '' so
        // that documents with no branch are also listed.
        Assert.Contains("AND (P.Filial IN ('01') OR P.Filial = '')", sql);
        Assert.Contains("AND (E.Filial IN ('01') OR E.Filial = '')", sql);
        Assert.Matches(@"AND NF\.Filial IN \(@p\d+\)", sql);
        // TipoNota "E" joins only the entry-note table.
        Assert.Contains("FROM NFENTRACAD NF (NOLOCK)", sql);
        Assert.DoesNotContain("NFSAIDACAD", sql);
        Assert.Contains("AND P.DataImportacao <= @DataHoraConsulta", sql);
        // Page 2 with a page size of 10 starts at (2 - 1) * 10 + 1 = 11 and ends at 2 * 10 = 20.
        Assert.Contains("_Linha BETWEEN 11 AND 20", sql);
        // MostrarDetalhesDasPendencias adds the join to the detail rows.
        Assert.Contains("LEFT JOIN ImportacaoXmlNfPendenciaDetalhe PD (NOLOCK)", sql);

        // A code the user is not authorised on, though it trims to one, is refused before any SQL.
        var outraFilial = await _api.PostAsJsonAsync(Rota + "listarDocumentosImportacaoXml", new ListarDocumentosImportacaoXmlInput { TipoNota = "E", CodigoFilial = [" 01"], DataHoraConsulta = DateTime.Now });
        Assert.Contains("filial(is) [ 01]", (await outraFilial.Content.ReadFromJsonAsync<ErroSistema>())!.Mensagem);
        // Still only one captured command, which shows that the refused request never reached the
        // database.
        Assert.Single(enviados);
    }

    [Fact]
    public async Task Documento_sem_filial_tem_o_item_FILIAL_resolvido_pelo_usuario()
    {
        int oid = Random.Shared.Next(100_000_000, 2_000_000_000);
        using var db = BancoDeTestes.NovoContexto();
        // A branch whose CNPJ is the document's, with a random oid that serves as the solution.
        db.Database.ExecuteSql($"INSERT INTO FILIAL_R (OID, FILIAL, NOME, IDENTIFICADOR) VALUES ({oid}, '01', 'Filial 01', {CnpjDocumento.FormatarCNPJ(true)})");
        // The empty branch code marks a document whose recipient was no branch, and that document
        // has a FILIAL detail.
        var pendencia = NovaPendencia(db, "");
        var filial = ImportacaoXmlHelper.MontarPendenciaFilial(null, CnpjDocumento, "Destinatário");
        filial.ImportacaoXmlNfPendenciaId = pendencia.Id;
        db.ImportacaoXmlNfPendenciaDetalhes.Add(filial);
        db.SaveChanges();

        // The solution is the branch's oid as text.
        var resposta = await Resolver(pendencia.Id, (filial.Id, oid.ToString()));

        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
        // The FILIAL detail is the document's only detail, so resolving it closes the document.
        Assert.True((await resposta.Content.ReadFromJsonAsync<ResolverPendenciasImportacaoXmlOutput>())!.TotalmenteResolvido);
    }
}
