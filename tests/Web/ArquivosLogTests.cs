/*
 * Integration tests for the log-file web pages on the shared "Web" host. The log listing must
 * redirect to a token form until the right token is posted. After that, it lists files written
 * through Log and the request-error log. Each test first creates entries, through Log or a failing
 * request, and then reads them back through /logs and /logs/VisualizarArquivoLog.
 */
using System.Net;
using Enterprise.Logging;
using Xunit;

namespace Enterprise.Tests.Web;

[Collection("Web")]
public class ArquivosLogTests(ApiWeb api)
{
    /// <summary>
    /// Builds a form body holding the single Token field that /logs/Autenticar reads.
    /// </summary>
    private static FormUrlEncodedContent Token(string token) => new(new Dictionary<string, string> { ["Token"] = token });

    [Fact]
    public async Task Sem_sessao_ou_com_token_errado_a_lista_manda_autenticar()
    {
        // The same client is reused, so whatever the login sets carries over to later requests.
        var cliente = api.Cliente();

        var lista = await cliente.GetAsync("/logs");
        Assert.Equal(HttpStatusCode.Redirect, lista.StatusCode);
        Assert.Equal("/logs/Autenticar", lista.Headers.Location!.OriginalString);

        var errado = await cliente.PostAsync("/logs/Autenticar", Token("token-errado"));
        Assert.Equal(HttpStatusCode.OK, errado.StatusCode);
        Assert.Contains("name=\"Token\"", await errado.Content.ReadAsStringAsync());
        // A wrong token re-renders the form rather than the "not configured" message, which shows
        // that the test host has a token set.
        Assert.DoesNotContain("não está configurado", await errado.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await cliente.GetAsync("/logs")).StatusCode);
    }

    [Fact]
    public async Task Com_o_token_a_lista_mostra_os_arquivos_do_Log_e_a_pagina_mostra_as_linhas()
    {
        // The Guid keeps the log name, and so its file, unique to this run.
        var nome = "TesteWeb" + Guid.NewGuid().ToString("N");
        new Log(nome).Error("linha <gravada> pelo teste");
        var cliente = api.Cliente();
        // A failed request: UseLogErrorRequestsMiddleware writes its body into ERRO_EM_REQUISICAO.
        await cliente.GetAsync("/api/" + nome);

        var entrar = await cliente.PostAsync("/logs/Autenticar", Token(ApiWeb.TOKEN_LOGS));
        Assert.Equal("/logs", entrar.Headers.Location!.OriginalString);

        var lista = await cliente.GetStringAsync("/logs");
        var arquivo = $"{nome}_{DateTime.Now:yyyy-MM-dd}.log";
        Assert.Contains(arquivo, lista);
        Assert.Contains("ERRO_EM_REQUISICAO_", lista);

        // The angle brackets come back HTML-encoded, so the viewer escapes file content.
        Assert.Contains("linha &lt;gravada&gt; pelo teste", await cliente.GetStringAsync("/logs/VisualizarArquivoLog/" + arquivo));
        Assert.Contains($"GET /api/{nome} 404",
            await cliente.GetStringAsync($"/logs/VisualizarArquivoLog/ERRO_EM_REQUISICAO_{DateTime.Now:yyyy-MM-dd}.log"));
    }

    [Fact]
    public async Task Requisicao_que_lanca_excecao_deixa_sua_linha_no_log_de_erros()
    {
        var cliente = api.Cliente();
        await cliente.PostAsync("/logs/Autenticar", Token(ApiWeb.TOKEN_LOGS));
        var arquivo = $"naoexiste{Guid.NewGuid():N}.log";

        // Any exception from the failing request is swallowed so the test can go on to read the
        // error log.
        await Record.ExceptionAsync(() => cliente.GetAsync("/logs/VisualizarArquivoLog/" + arquivo));

        Assert.Contains($"GET /logs/VisualizarArquivoLog/{arquivo} 500",
            await cliente.GetStringAsync($"/logs/VisualizarArquivoLog/ERRO_EM_REQUISICAO_{DateTime.Now:yyyy-MM-dd}.log"));
    }
}
