/*
 * URL-safe Base64 (base64url): "+" and "/" are replaced and "=" padding is stripped.
 */
namespace Enterprise.Web.Seguranca;

public static class B64Url
{
    public static string Encode(byte[] dados)
        => Convert.ToBase64String(dados).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
