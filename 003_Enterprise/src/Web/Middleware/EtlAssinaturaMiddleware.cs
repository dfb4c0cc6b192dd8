/*
 * Guards the ETL routes with a signed-request check in the pipeline. A request whose path starts
 * with /api/etl is checked unless it is OPTIONS or one of four GET contrato routes. The check
 * reads four headers, each falling back to a legacy name, and looks up the secret by KeyId. It
 * then checks the timestamp against a window and claims the nonce in a process-wide dictionary.
 * Last, it hashes the body and recomputes the signature through EtlAssinaturaHeadersFactory. Any
 * failure ends the pipeline with a 401 and a JSON message. Because the nonce is claimed before the
 * signature is compared, even a request that later fails the signature uses up its nonce.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Enterprise.Utils;
using Enterprise.Web.Seguranca;
using Microsoft.AspNetCore.Http;

namespace Enterprise.Web.Middleware;

/// <summary>
/// Middleware de validação de assinatura HMAC-SHA256 e anti-replay para integrações ETL.
/// Protege exclusivamente requisições das rotas autenticadas api/etl/* por KeyId da integração.
/// </summary>
public class EtlAssinaturaMiddleware
{
    private readonly RequestDelegate _next;

    public EtlAssinaturaMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        // Preflight requests, non-ETL paths and exempt routes skip validation entirely.
        if (HttpMethods.IsOptions(context.Request.Method) || !_EhRotaEtl(context) || _EhRotaEtlDispensadaDeAssinatura(context))
        {
            await _next(context);
            return;
        }

        if (!_AssinaturaHabilitada())
        {
            await _next(context);
            return;
        }

        var validacao = await _ValidarAssinatura(context);
        if (!validacao.Valido)
        {
            context.Response.StatusCode = validacao.CodigoStatus;
            await context.Response.WriteAsJsonAsync(new { message = validacao.Mensagem });
            return;
        }

        await _next(context);
    }

    private static bool _EhRotaEtl(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        // This is a plain prefix test with no segment boundary, so any path beginning with these
        // characters counts as ETL.
        return path.StartsWith("/api/etl", StringComparison.OrdinalIgnoreCase);
    }

    private static bool _EhRotaEtlDispensadaDeAssinatura(HttpContext context)
    {
        if (!HttpMethods.IsGet(context.Request.Method))
        {
            return false;
        }

        // Trailing slashes are trimmed and case is ignored, so "/API/etl/pessoa/contrato/" is
        // exempt too, but only for GET.
        var path = (context.Request.Path.Value ?? string.Empty).TrimEnd('/');
        return string.Equals(path, "/api/etl/pessoa/contrato", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/api/etl/produto/contrato", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/api/etl/endereco/contrato", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/api/etl/classe-produto/contrato", StringComparison.OrdinalIgnoreCase);
    }

    private static bool _AssinaturaHabilitada()
    {
        return true;
    }

    private static int _ObterJanelaTimestampEmSegundos()
    {
        return EtlAssinaturaConfiguracao.ETL_JANELA_TIMESTAMP_SEGUNDOS;
    }

    private static string? _ObterValorHeader(HttpContext context, string nomeHeader)
    {
        if (!context.Request.Headers.TryGetValue(nomeHeader, out var valores))
        {
            return null;
        }

        // Repeated header values come back joined with commas, and a present but empty header
        // yields an empty string, not null.
        return valores.ToString().Trim();
    }

    private static string? _ObterValorHeaderComFallback(
        HttpContext context,
        string headerAtual,
        string headerLegado
    )
    {
        // The legacy X-Company-* header is read only when the X-Api-* header is absent or blank.
        var valorAtual = _ObterValorHeader(context, headerAtual);
        if (!string.IsNullOrWhiteSpace(valorAtual))
        {
            return valorAtual;
        }

        return _ObterValorHeader(context, headerLegado);
    }

    private static string? _ObterSegredoPorKeyId(string? keyId)
    {
        if (string.IsNullOrWhiteSpace(keyId))
        {
            return null;
        }

        // The configured map wins; after it, a single built-in KeyId, compared case-sensitively,
        // resolves to a fixed secret.
        if (EtlAssinaturaConfiguracao.ETL_COMPANY_KEYS != null
            && EtlAssinaturaConfiguracao.ETL_COMPANY_KEYS.TryGetValue(keyId, out var segredo)
            && !string.IsNullOrWhiteSpace(segredo))
        {
            return segredo;
        }

        if (string.Equals(
                "etl-interno-v1",
                keyId,
                StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace("<ETL_SHARED_SECRET_INTERNO>"))
        {
            return "<ETL_SHARED_SECRET_INTERNO>";
        }

        return null;
    }

    private static async Task<ValidacaoAssinaturaResultado> _ValidarAssinatura(HttpContext context)
    {
        var keyId = _ObterValorHeaderComFallback(context, "X-Api-KeyId", "X-Company-KeyId");
        var timestampRaw = _ObterValorHeaderComFallback(
            context,
            "X-Api-Timestamp",
            "X-Company-Timestamp"
        );
        var nonce = _ObterValorHeaderComFallback(context, "X-Api-Nonce", "X-Company-Nonce");
        var assinaturaInformada = _ObterValorHeaderComFallback(
            context,
            "X-Api-Signature",
            "X-Company-Signature"
        );

        if (
            string.IsNullOrWhiteSpace(keyId)
            || string.IsNullOrWhiteSpace(timestampRaw)
            || string.IsNullOrWhiteSpace(nonce)
            || string.IsNullOrWhiteSpace(assinaturaInformada)
        )
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "Headers de segurança ausentes. Envie X-Api-KeyId, X-Api-Timestamp, X-Api-Nonce e X-Api-Signature."
            );
        }

        var segredo = _ObterSegredoPorKeyId(keyId);
        if (string.IsNullOrWhiteSpace(segredo))
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "KeyId de integração ETL inválido."
            );
        }

        // TryParse accepts surrounding whitespace and a sign, but the raw header text, not the
        // parsed number, is what enters the signature.
        if (!long.TryParse(timestampRaw, out var timestampUnix))
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "Timestamp de integração ETL inválido."
            );
        }

        DateTimeOffset timestampRequisicao;
        try
        {
            // Values outside DateTimeOffset's range throw here, for example 99999999999999, and
            // are reported as invalid, not expired.
            timestampRequisicao = DateTimeOffset.FromUnixTimeSeconds(timestampUnix);
        }
        catch
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "Timestamp de integração ETL inválido."
            );
        }

        var agora = DateTimeOffset.UtcNow;
        var janela = TimeSpan.FromSeconds(_ObterJanelaTimestampEmSegundos());
        // Duration makes the test symmetric: with a 300-second window, a timestamp 301 seconds in
        // the past or in the future is rejected.
        if ((agora - timestampRequisicao).Duration() > janela)
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "Timestamp de integração ETL expirado."
            );
        }

        // The nonce entry lives until now plus the window. Keys include the KeyId, so two
        // integrations may use the same nonce string.
        if (!_RegistrarNonceSeInedito(keyId!, nonce!, agora.Add(janela), agora))
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "Nonce de integração ETL já utilizado."
            );
        }

        var corpoBytes = await _LerCorpoEmBytes(context.Request);
        // The body hash is base64url SHA-256 of the raw bytes; an empty body hashes the
        // zero-length input.
        var bodySha256 = B64Url.Encode(SHA256.HashData(corpoBytes));

        // The path excludes PathBase, and a non-empty query string includes its leading '?', so
        // clients must sign exactly those forms.
        var assinaturaEsperada = EtlAssinaturaHeadersFactory.CalcularAssinatura(
            segredo!,
            context.Request.Method,
            context.Request.Path.Value ?? string.Empty,
            context.Request.QueryString.HasValue ? context.Request.QueryString.Value! : string.Empty,
            bodySha256,
            timestampRaw!,
            nonce!,
            keyId!
        );

        if (!_CompararAssinaturas(assinaturaEsperada, assinaturaInformada!))
        {
            return new ValidacaoAssinaturaResultado(
                false,
                StatusCodes.Status401Unauthorized,
                "Assinatura de integração ETL inválida."
            );
        }

        return new ValidacaoAssinaturaResultado(true, StatusCodes.Status200OK, null);
    }

    private static bool _CompararAssinaturas(string assinaturaEsperada, string assinaturaInformada)
    {
        if (string.IsNullOrWhiteSpace(assinaturaEsperada) || string.IsNullOrWhiteSpace(assinaturaInformada))
        {
            return false;
        }

        var esperadaBytes = Encoding.UTF8.GetBytes(assinaturaEsperada);
        var informadaBytes = Encoding.UTF8.GetBytes(assinaturaInformada);
        // FixedTimeEquals returns false at once on a length mismatch, and otherwise compares every
        // byte; the comparison is case-sensitive.
        return CryptographicOperations.FixedTimeEquals(esperadaBytes, informadaBytes);
    }

    private static async Task<byte[]> _LerCorpoEmBytes(HttpRequest request)
    {
        // Buffering plus rewinding before and after lets earlier readers and the downstream
        // controller both see the full body.
        request.EnableBuffering();
        request.Body.Position = 0;
        using var streamMemoria = new MemoryStream();
        await request.Body.CopyToAsync(streamMemoria);
        request.Body.Position = 0;
        return streamMemoria.ToArray();
    }

    /// <summary>
    /// Shared by all requests in this process and keyed "keyId:nonce", with the expiry instant as
    /// the value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> NoncesUtilizados = new();

    internal static bool _RegistrarNonceSeInedito(
        string keyId,
        string nonce,
        DateTimeOffset expiraEm,
        DateTimeOffset agora)
    {
        // Limpeza oportunista para evitar crescimento indefinido em memória.
        _LimparNoncesExpirados(agora);

        var chave = keyId + ":" + nonce;
        // Only an unexpired entry blocks; an expired one left after the sweep is replaced below
        // through TryUpdate against the value just read.
        if (NoncesUtilizados.TryGetValue(chave, out var expiraAtual) && expiraAtual > agora)
        {
            return false;
        }

        // TryAdd/TryUpdate make the claim atomic, so only one concurrent request can take the nonce.
        return NoncesUtilizados.TryAdd(chave, expiraEm)
            || NoncesUtilizados.TryUpdate(chave, expiraEm, expiraAtual);
    }

    /// <summary>
    /// Scans the whole dictionary on every registration; enumerating a ConcurrentDictionary
    /// tolerates concurrent adds and removals.
    /// </summary>
    private static void _LimparNoncesExpirados(DateTimeOffset agora)
    {
        foreach (var nonceExpirado in NoncesUtilizados)
        {
            if (nonceExpirado.Value <= agora)
            {
                NoncesUtilizados.TryRemove(nonceExpirado.Key, out _);
            }
        }
    }

    /// <summary>
    /// Resultado interno de validação da assinatura.
    /// </summary>
    private record ValidacaoAssinaturaResultado(bool Valido, int CodigoStatus, string? Mensagem);
}
