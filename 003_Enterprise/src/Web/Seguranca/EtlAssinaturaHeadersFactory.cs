using System.Security.Cryptography;
using System.Text;

namespace Enterprise.Web.Seguranca;

/// <summary>
/// Assinatura dos cabecalhos X-Api-*: Base64Url(HMAC-SHA256(segredo, texto)), em que o texto junta com "\n", nesta
/// ordem, metodo, path, query-string (com o "?"), Base64Url(SHA-256(corpo)), timestamp (segundos Unix), nonce e keyId.
/// </summary>
public static class EtlAssinaturaHeadersFactory
{
    public static string CalcularAssinatura(string segredo, string metodo, string path, string query,
        string bodySha256B64Url, string timestamp, string nonce, string keyId)
    {
        var texto = string.Join("\n", metodo, path, query, bodySha256B64Url, timestamp, nonce, keyId);
        return B64Url.Encode(HMACSHA256.HashData(Encoding.UTF8.GetBytes(segredo), Encoding.UTF8.GetBytes(texto)));
    }
}
