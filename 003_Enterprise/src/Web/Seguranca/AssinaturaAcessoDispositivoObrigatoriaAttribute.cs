/*
 * Runs as a resource filter, before model binding, on methods that require a device-signed
 * request. OPTIONS requests pass through. Otherwise the embedded keys are merged with the
 * ACESSO_DISPOSITIVO_ASSINATURA_CHAVES variable, and a warning is logged for each configured keyId
 * that collides with an embedded one. The method, path, query string, buffered body and four
 * X-Api-* headers are then packed into a RequisicaoAssinada and validated against the current
 * time. On failure the filter sets a 401 JSON result with code E0009 and never calls next, which
 * stops the pipeline before the action runs.
 */
using Enterprise.Logging;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Web.Contratos;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;

namespace Enterprise.Web.Seguranca;

/// <summary>
/// Exige que a requisicao venha assinada pelo aparelho (cabecalhos X-Api-KeyId, X-Api-Timestamp, X-Api-Nonce e
/// X-Api-Signature sobre metodo, path, query-string e corpo). As chaves aceitas sao as embutidas
/// (<see cref="ChavesAssinaturaEmbutidas.Chaves"/>) mais as da variavel ACESSO_DISPOSITIVO_ASSINATURA_CHAVES.
/// Sem nenhuma chave disponivel a rota e recusada (falha fechada).
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class AssinaturaAcessoDispositivoObrigatoriaAttribute : Attribute, IAsyncResourceFilter
{
    /// <summary>
    /// Used both as the CodigoErro in the JSON body and as the key that looks up the message text.
    /// </summary>
    public const string CODIGO_ERRO = "E0009";

    //testabilidade — producao usa os padroes (embutidos + Env._); teste injeta fakes
    internal Func<string, string?> LerVariavel { get; set; } = Env._;
    /// <summary>
    /// ChavesEmbutidas, Agora and Validador are replaceable like LerVariavel, so tests can fix the
    /// keys, the clock and the validator.
    /// </summary>
    internal IReadOnlyDictionary<string, string> ChavesEmbutidas { get; set; } = ChavesAssinaturaEmbutidas.Chaves;
    internal Func<DateTimeOffset> Agora { get; set; } = () => DateTimeOffset.UtcNow;
    internal ValidadorAssinaturaAcessoDispositivo Validador { get; set; } = ValidadorAssinaturaAcessoDispositivo.Instancia;

    public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
    {
        var request = context.HttpContext.Request;

        // CORS preflight: o browser nao envia os cabecalhos de assinatura no OPTIONS, entao ele passa sem validacao.
        if (HttpMethods.IsOptions(request.Method))
        {
            await next();
            return;
        }

        // The variable is read on every request here instead of being cached by this filter.
        // keyIdsIgnorados receives the configured keyIds that were dropped because an embedded key
        // has the same id.
        var chavesEfetivas = ValidadorAssinaturaAcessoDispositivo.MontarChavesEfetivas(
            ChavesEmbutidas,
            LerVariavel("ACESSO_DISPOSITIVO_ASSINATURA_CHAVES"),
            out var keyIdsIgnorados);

        foreach (var keyId in keyIdsIgnorados)
        {
            // A warning is written only when PrimeiroAvisoKeyIdIgnorado returns true for that
            // keyId, so the validator, not this filter, decides how often it repeats.
            if (Validador.PrimeiroAvisoKeyIdIgnorado(keyId))
            {
                new Log(nameof(AssinaturaAcessoDispositivoObrigatoriaAttribute))
                    .Warn($"Variavel de ambiente {"ACESSO_DISPOSITIVO_ASSINATURA_CHAVES"} informa o keyId '{keyId}', " +
                          "que e embutido no codigo da API: a entrada da variavel foi ignorada (vale a chave embutida). Remova-a da configuracao.");
            }
        }

        var requisicao = new RequisicaoAssinada
        {
            Metodo = request.Method,
            Path = request.Path.Value ?? string.Empty,
            Query = request.QueryString.HasValue ? request.QueryString.Value! : string.Empty,
            Corpo = await _LerCorpoEmBytes(request),
            KeyId = _Header(request, "X-Api-KeyId"),
            Timestamp = _Header(request, "X-Api-Timestamp"),
            Nonce = _Header(request, "X-Api-Nonce"),
            Assinatura = _Header(request, "X-Api-Signature")
        };

        var resultado = Validador.Validar(requisicao, chavesEfetivas, Agora());

        if (!resultado.Valida)
        {
            var log = new Log(nameof(AssinaturaAcessoDispositivoObrigatoriaAttribute));
            var detalhe = $"{request.Method} {request.Path}: {resultado.Motivo}";

            // ChavesConfiguradas separates a bad signature (warning) from having no keys at all
            // (error), and both cases are refused.
            if (resultado.ChavesConfiguradas)
            {
                log.Warn($"Requisicao recusada por assinatura. {detalhe}");
            }
            else
            {
                log.Error("Nenhuma chave de assinatura disponivel (embutidas + variavel ACESSO_DISPOSITIVO_ASSINATURA_CHAVES): " +
                          $"rota assinada recusada (falha fechada). {detalhe}");
            }

            // Setting context.Result and returning without calling next short-circuits the
            // request, so the action is never run.
            context.Result = new JsonResult(new ErroSistema
            {
                CodigoErro = CODIGO_ERRO,
                Mensagem = new ObterMensagemErro().Executar(CODIGO_ERRO, new Dictionary<string, string> { { "%mensagem", resultado.Motivo! } })
            })
            {
                StatusCode = StatusCodes.Status401Unauthorized
            };
            return;
        }

        await next();
    }

    private static string? _Header(HttpRequest request, string nome)
        => request.Headers.TryGetValue(nome, out var valores) ? valores.ToString().Trim() : null;

    private static async Task<byte[]> _LerCorpoEmBytes(HttpRequest request)
    {
        // Buffering lets the body be read twice. Rewinding before the copy makes sure the full
        // body is read, and rewinding after it leaves the stream at position 0, so model binding
        // still sees the whole body instead of an empty stream.
        request.EnableBuffering();
        request.Body.Position = 0;

        using var streamMemoria = new MemoryStream();
        await request.Body.CopyToAsync(streamMemoria);
        request.Body.Position = 0;
        return streamMemoria.ToArray();
    }
}
