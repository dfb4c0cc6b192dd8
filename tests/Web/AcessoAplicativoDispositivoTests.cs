/*
 * Drives the device-access API through the shared ApiWeb host and the test database. It covers
 * licence checks for the seeded app and one device's life: signed registration, a change made
 * outside the API, revalidation, authorisation and deletion. It also checks that unsigned, wrongly
 * signed or replayed requests are refused, and that the ETL middleware checks signatures. Each
 * device id is a fresh GUID, so rows from earlier runs never match.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Enterprise.Tests.Dados;
using Enterprise.Web.Seguranca;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.Web;

/// <summary>
/// Classes in the "Web" collection share one ApiWeb and do not run in parallel with each other.
/// </summary>
[Collection("Web")]
public class AcessoAplicativoDispositivoTests(ApiWeb api)
{
    private const string BASE = "/api/AcessoAplicativoDispositivo";
    private static readonly int OID = ApiWeb.OID_APLICATIVO;

    /// <summary>
    /// The body is read before the status check so a mismatch message shows it; error bodies are
    /// JSON too.
    /// </summary>
    private static async Task<JsonNode> Json(HttpResponseMessage resposta, HttpStatusCode esperado)
    {
        var corpo = await resposta.Content.ReadAsStringAsync();
        Assert.True(esperado == resposta.StatusCode, $"{resposta.StatusCode}: {corpo}");
        return JsonNode.Parse(corpo)!;
    }

    [Fact]
    public async Task Licenca_vale_para_o_aplicativo_cadastrado_e_nao_para_um_desconhecido_e_Aplicativos_o_lista()
    {
        var cliente = api.Cliente();

        var valida = await Json(await cliente.GetAsync($"{BASE}/ValidarLicencaAplicativo?aplicativoOID={OID}"), HttpStatusCode.OK);
        Assert.True((bool)valida["licencaValida"]!);

        // An unknown oid answers 400 with code E000A, not 404.
        var desconhecido = await Json(await cliente.GetAsync($"{BASE}/ValidarLicencaAplicativo?aplicativoOID=999999999"), HttpStatusCode.BadRequest);
        Assert.Equal("E000A", (string?)desconhecido["codigoErro"]);
        Assert.Contains("AplicativoOid não cadastrado.", (string?)desconhecido["mensagem"]);

        var aplicativos = (await Json(await cliente.GetAsync($"{BASE}/Aplicativos"), HttpStatusCode.OK)).AsArray();
        Assert.Contains(aplicativos, a => (int)a!["oid"]! == OID);
    }

    [Fact]
    public async Task Dispositivo_cadastrado_listado_adulterado_revalidado_autorizado_e_excluido()
    {
        var cliente = api.Cliente();
        var dispositivo = Guid.NewGuid().ToString("N");
        // Returns only the situation; the status is 200 only once the device is AUTORIZADO and 400
        // in every other state asserted below.
        async Task<string?> Verificar(HttpStatusCode esperado) => (string?)(await Json(await cliente.GetAsync(
            $"{BASE}/VerificarDispositivoAutorizado?aplicativoOID={OID}&dispositivoId={dispositivo}"), esperado))["situacao"];

        var cadastro = await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Post, BASE,
            new { aplicativoOID = OID, dispositivoId = dispositivo, modeloDispositivo = "Modelo X", descricao = "Aparelho do teste" })), HttpStatusCode.OK);
        var id = (int)cadastro["id"]!;
        Assert.Equal("AUTORIZACAO_PENDENTE", (string?)cadastro["situacao"]);
        Assert.Equal("AUTORIZACAO_PENDENTE", await Verificar(HttpStatusCode.BadRequest));

        var lista = await Json(await cliente.GetAsync($"{BASE}?dispositivo={dispositivo}&situacoes=AUTORIZACAO_PENDENTE"), HttpStatusCode.OK);
        // situacaoHASH reads VALIDO while the row is as the API wrote it.
        Assert.Equal((id, "VALIDO"), ((int)lista["entities"]![0]!["id"]!, (string?)lista["entities"]![0]!["situacaoHASH"]));

        // Authorised in the table, without a new hash: the row reads INVALIDO until it is revalidated.
        using (var db = BancoDeTestes.NovoContexto())
            db.AcessoAplicativoDispositivo.Where(x => x.ID == id).ExecuteUpdate(s => s.SetProperty(x => x.Situacao, "AUTORIZADO"));
        // The direct update leaves the stored hash stale, so verification reports INVALIDO instead
        // of granting access.
        Assert.Equal("INVALIDO", await Verificar(HttpStatusCode.BadRequest));
        var invalidos = await Json(await cliente.GetAsync($"{BASE}?dispositivo={dispositivo}&situacoes=INVALIDO"), HttpStatusCode.OK);
        Assert.Equal(id, (int)invalidos["entities"]![0]!["id"]!);

        // Revalidar makes the hash valid again but resets the situation to pending.
        var revalidado = await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Put, $"{BASE}/{id}/Revalidar")), HttpStatusCode.OK);
        Assert.Equal(("AUTORIZACAO_PENDENTE", "VALIDO"), ((string?)revalidado["situacao"], (string?)revalidado["situacaoHASH"]));

        // The lowercase situation is accepted and later verifies as AUTORIZADO.
        await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Put, $"{BASE}/{id}", new { situacao = "autorizado" })), HttpStatusCode.OK);
        Assert.Equal("AUTORIZADO", await Verificar(HttpStatusCode.OK));

        await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Delete, $"{BASE}/{id}")), HttpStatusCode.OK);
        Assert.Equal("NAO_CADASTRADO", await Verificar(HttpStatusCode.BadRequest));

        using var banco = BancoDeTestes.NovoContexto();
        // Log rows are matched by the trailing " ID = {id}" and ordered by Id: registration,
        // revalidation, authorisation, deletion; the direct table update adds none.
        Assert.Equal(["INCLUSAO", "ATUALIZACAO", "ALTERACAO", "EXCLUSAO"], banco.LogOperacoes
            .Where(l => l.Historico.EndsWith($" ID = {id}")).OrderBy(l => l.Id).Select(l => l.Tipo).ToList());
    }

    [Fact]
    public async Task Assinatura_ausente_errada_ou_repetida_e_recusada_e_entrada_invalida_responde_400()
    {
        var cliente = api.Cliente();
        // The empty dispositivoId makes the body invalid, so signature errors show up before
        // validation does.
        var corpo = new { aplicativoOID = OID, dispositivoId = "" };

        var semAssinatura = await Json(await cliente.PostAsJsonAsync(BASE, corpo), HttpStatusCode.Unauthorized);
        Assert.Equal("E0009", (string?)semAssinatura["codigoErro"]);
        await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Post, BASE, corpo, segredo: "outro-segredo")), HttpStatusCode.Unauthorized);

        var nonce = Guid.NewGuid().ToString("N");
        // The first use of this nonce passes the signature check and fails validation with 400;
        // the reuse on the next request is refused as a replay with 401, so the nonce counts as
        // used even after a failed request.
        var vazio = await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Post, BASE, corpo, nonce: nonce)), HttpStatusCode.BadRequest);
        Assert.Equal("Dados inválidos: DispositivoID não informado.", (string?)vazio["mensagem"]);
        var repetida = await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Post, BASE, corpo, nonce: nonce)), HttpStatusCode.Unauthorized);
        Assert.Contains("Nonce", (string?)repetida["mensagem"]);

        // A PUT without an id in the route answers 400.
        var semId = await Json(await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Put, BASE, new { situacao = "AUTORIZADO" })), HttpStatusCode.BadRequest);
        Assert.Equal("Dados inválidos: ID não informado.", (string?)semId["mensagem"]);
    }

    [Fact]
    public async Task Middleware_ETL_recusa_chamada_sem_assinatura_e_deixa_passar_a_assinada()
    {
        var cliente = api.Cliente();
        Assert.Equal(HttpStatusCode.Unauthorized, (await cliente.GetAsync("/api/etl/pessoa")).StatusCode);

        var keyId = EtlAssinaturaConfiguracao.ETL_COMPANY_KEY_ID;
        var assinada = await cliente.SendAsync(ApiWeb.Assinada(HttpMethod.Get, "/api/etl/pessoa",
            keyId: keyId, segredo: EtlAssinaturaConfiguracao.ETL_COMPANY_KEYS[keyId]));
        // Past the middleware: no ETL controller is in the tree.
        Assert.Equal(HttpStatusCode.NotFound, assinada.StatusCode);
    }
}
