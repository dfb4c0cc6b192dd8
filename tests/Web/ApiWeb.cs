/*
 * Test host for the Web API. It sets the environment variables the app reads for the device HMAC
 * key, signing keys, log token and log folder, and seeds the app and user rows the tests rely on.
 * Cliente adds the bearer token, and Assinada builds requests signed the way the ETL client signs
 * them.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Enterprise.Models;
using Enterprise.Tests.Dados;
using Enterprise.Web.Seguranca;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Enterprise.Tests.Web;

/// <summary>
/// The running API on the test database, with keys the tests set themselves (environment), the user of the
/// sign-in stand-in's file (token-desenvolvimento, oid 1) and the app with device access control (41835).
/// </summary>
public class ApiWeb : WebApplicationFactory<Program>
{
    public const string KEY_ID = "testes-web-v1";
    public const string SEGREDO = "segredo-dos-testes-web";
    public const string TOKEN_LOGS = "token-logs-dos-testes-web";
    public const int OID_APLICATIVO = 41835;

    /// <summary>
    /// The variables must be set before the first CreateClient, which builds the host; the seeding
    /// is idempotent, so a reused database gets no duplicates.
    /// </summary>
    public ApiWeb()
    {
        Environment.SetEnvironmentVariable("ACESSO_DISPOSITIVO_HMAC_CHAVE", "chave-hmac-dos-testes-web");
        // The value uses the form keyId=secret, so KEY_ID verifies with SEGREDO.
        Environment.SetEnvironmentVariable("ACESSO_DISPOSITIVO_ASSINATURA_CHAVES", $"{KEY_ID}={SEGREDO}");
        Environment.SetEnvironmentVariable("TOKEN_ACESSO_LOGS", TOKEN_LOGS);
        // Each fixture instance gets a new temp folder for logs.
        Environment.SetEnvironmentVariable("PASTA_LOGS", Directory.CreateTempSubdirectory("logs-web-").FullName);

        using var db = BancoDeTestes.NovoContexto();
        if (!db.Aplicativos.Any(a => a.Oid == OID_APLICATIVO))
            db.Aplicativos.Add(new Aplicativo { Oid = OID_APLICATIVO, Nome = "Confirmação de entrega" });
        if (!db.Usuarios.Any(u => u.Oid == 1))
            db.Usuarios.Add(new Usuario { Oid = 1, Nome = "Usuário de desenvolvimento" });
        db.SaveChanges();
    }

    public HttpClient Cliente()
    {
        // With automatic redirects turned off, a redirect shows up as its own status instead of
        // being followed.
        var cliente = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "token-desenvolvimento");
        return cliente;
    }

    /// <summary>A request with the X-Api-* headers, signed as a client would sign it.</summary>
    public static HttpRequestMessage Assinada(HttpMethod metodo, string url, object? corpo = null,
        string keyId = KEY_ID, string segredo = SEGREDO, string? nonce = null)
    {
        // The signature covers the SHA-256 of the exact bytes sent; an absent body hashes zero
        // bytes.
        var bytes = corpo == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(corpo);
        // Resolved against a fixed base only to split path and query for the signature; the
        // request keeps the relative url.
        var uri = new Uri(new Uri("http://localhost"), url);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // A test passes its own nonce to replay one.
        nonce ??= Guid.NewGuid().ToString("N");

        var requisicao = new HttpRequestMessage(metodo, url);
        if (corpo != null)
            requisicao.Content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
        requisicao.Headers.Add("X-Api-KeyId", keyId);
        requisicao.Headers.Add("X-Api-Timestamp", timestamp);
        requisicao.Headers.Add("X-Api-Nonce", nonce);
        requisicao.Headers.Add("X-Api-Signature", EtlAssinaturaHeadersFactory.CalcularAssinatura(segredo, metodo.Method,
            uri.AbsolutePath, uri.Query, B64Url.Encode(SHA256.HashData(bytes)), timestamp, nonce, keyId));
        return requisicao;
    }
}

/// <summary>
/// Binds the "Web" collection to a single ApiWeb shared by every class in it.
/// </summary>
[CollectionDefinition("Web")]
public class ColecaoWeb : ICollectionFixture<ApiWeb> { }
