/*
 * Exercises the supplier lookup, supplier search and boleto settlement routes of the running API
 * over HTTP, against the shared test database. The constructor inserts two supplier rows for every
 * test instance, with a random oid and a name that includes a fresh GUID, so the assertions can
 * expect exact oids and a name fragment without meeting rows from other tests. The boleto test
 * creates its own receivable and reloads it after each call. Error bodies are read as ErroSistema,
 * and their messages are compared by suffix.
 */
using System.Net;
using System.Net.Http.Json;
using Enterprise.Models;
using Enterprise.Tests.Dados;
using Enterprise.Tests.Web;
using Enterprise.UseCases.Boleto;
using Enterprise.UseCases.Fornecedor;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.Fornecedores;

[Collection("Web")]
public class FornecedoresEBoletosTests
{
    private readonly HttpClient cliente;
    /// <summary>
    /// Random.Next excludes its upper bound, so oid is at most int.MaxValue - 2. That keeps oid +
    /// 1, the second supplier, from overflowing.
    /// </summary>
    private readonly int oid = Random.Shared.Next(1_000_000, int.MaxValue - 1);
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so no other test's supplier shares this
    /// name or its last 20 characters.
    /// </summary>
    private readonly string nome = $"Fornecedor {Guid.NewGuid():N}";

    /// <summary>Two suppliers of the supplier view: oid (CNPJ, state registration) and oid + 1.</summary>
    public FornecedoresEBoletosTests(ApiWeb api)
    {
        cliente = api.Cliente();
        using var db = BancoDeTestes.NovoContexto();
        // The values go to the database as parameters {0} to {5}. Supplier B has no CNPJ and no
        // state registration, so only its name and its oid can find it.
        db.Database.ExecuteSqlRaw("INSERT INTO FORNECEDOR_R (OID, NOME, IDENTIFICADOR, INSCRICAOESTADUAL) VALUES ({0}, {1}, {2}, {3}), ({4}, {5}, NULL, NULL)",
            oid, $"{nome} A", "12.345.678/0001-90", $"IE{oid}", oid + 1, $"{nome} B");
    }

    /// <summary>
    /// Returns null when the body deserializes to null.
    /// </summary>
    private static async Task<string?> Mensagem(HttpResponseMessage resposta) =>
        (await resposta.Content.ReadFromJsonAsync<ErroSistema>())?.Mensagem;

    [Fact]
    public async Task Busca_fornecedor_pelo_oid_e_recusa_oid_desconhecido_ou_que_nao_e_numero()
    {
        var fornecedor = await cliente.GetFromJsonAsync<FornecedorOutput>($"api/Fornecedores/{oid}");
        Assert.Equal(($"{nome} A", "12.345.678/0001-90"), (fornecedor!.Nome, fornecedor.CpfCnpj));

        // An unknown oid gets 400 rather than 404, with a message that ends with the oid asked
        // for.
        var desconhecido = await cliente.GetAsync("api/Fornecedores/6");
        Assert.Equal(HttpStatusCode.BadRequest, desconhecido.StatusCode);
        Assert.EndsWith("Fornecedor 6 não encontrado.", await Mensagem(desconhecido));

        Assert.Equal(HttpStatusCode.BadRequest, (await cliente.GetAsync("api/Fornecedores/abc")).StatusCode);
    }

    [Fact]
    public async Task Pesquisa_por_parte_do_nome_por_codigo_por_cnpj_e_por_inscricao_estadual()
    {
        // Keeps the oids in the order of the response, so Assert.Equal also checks the ordering.
        async Task<List<int>> Buscar(string consulta) =>
            (await cliente.GetFromJsonAsync<List<FornecedorOutput>>($"api/Fornecedores?{consulta}"))!.Select(f => f.Oid).ToList();

        // The lowercased last 20 characters of the name match both suppliers, so the name search
        // matches part of the name and ignores case. A comes before B.
        Assert.Equal([oid, oid + 1], await Buscar($"cpfCnpjNome={Uri.EscapeDataString(nome[^20..].ToLower())}"));
        Assert.Equal([oid + 1], await Buscar($"codigoFornecedor={oid + 1}"));
        // An empty query lists every supplier, including other tests' rows, so only containment is
        // checked.
        Assert.Superset(new HashSet<int> { oid, oid + 1 }, (await Buscar("")).ToHashSet());
        // The CNPJ is sent without punctuation and still matches the stored formatted value. The
        // state registration narrows the result to supplier A.
        Assert.Equal([oid], await Buscar($"cpfCnpjNome=12345678000190&inscricaoEstadual=IE{oid}"));
        Assert.Equal(HttpStatusCode.BadRequest, (await cliente.GetAsync("api/Fornecedores?codigoFornecedor=x")).StatusCode);
    }

    [Fact]
    public async Task Baixa_do_boleto_liquida_a_conta_em_aberto_e_recusa_boleto_sem_conta_em_aberto()
    {
        // Twelve hex characters give the receivable a document number that no other test uses.
        var numero = Guid.NewGuid().ToString("N")[..12];
        using var db = BancoDeTestes.NovoContexto();
        // The receivable is open, owes 150 and has no credit, so one payment of 150 should settle
        // it.
        var conta = db.ContasAReceber.Add(new ContaAReceber
        {
            Codigo = numero, Serie = "1", ClienteOid = 8, EmitenteOid = 8, TipoOid = 8, SituacaoOid = Oids.Oid.Situacao.ABERTO,
            SituacaoPrevisao = SituacaoPrevisao.Confirmado, Vencimento = DateTime.Today, ValorNaMoeda1 = 150m, CreditoAcumulado = 0m
        }).Entity;
        db.SaveChanges();

        var resposta = await cliente.PostAsJsonAsync("api/Boletos/BaixarBoletoTecnoSpeed",
            new BoletoLiquidadoSimplificadoInput { NumeroDocumento = numero, ValorPago = 150m });
        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);

        // The API changed the row in its own context, so the tracked entity is reloaded before it
        // is checked.
        await db.Entry(conta).ReloadAsync();
        Assert.Equal((150m, Oids.Oid.Situacao.LIQUIDADO), (conta.CreditoAcumulado, conta.SituacaoOid));

        // The same document number is sent again. No open receivable is left for it, so the call
        // must be refused.
        var outraVez = await cliente.PostAsJsonAsync("api/Boletos/BaixarBoletoTecnoSpeed",
            new BoletoLiquidadoSimplificadoInput { NumeroDocumento = numero, ValorPago = 150m });
        Assert.Equal(HttpStatusCode.BadRequest, outraVez.StatusCode);
        Assert.EndsWith($"Nenhuma conta a receber em aberto para o boleto {numero}.", await Mensagem(outraVez));
    }
}
