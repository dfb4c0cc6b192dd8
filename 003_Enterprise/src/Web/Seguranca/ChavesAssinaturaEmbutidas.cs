/*
 * Holds the signing keys compiled into the API, mapping keyId to secret, which the
 * device-signature filter merges with the configured keys.
 */
namespace Enterprise.Web.Seguranca;

/// <summary>
/// Chaves de assinatura embutidas no codigo da API, aceitas pelas rotas de acesso de dispositivo
/// alem das informadas na configuracao.
/// </summary>
internal static class ChavesAssinaturaEmbutidas
{
    public const string KEY_ID_APP_CONFIRMACAO_ENTREGA = "app-confirmacao-entrega-v1";
    internal const string SEGREDO_APP_CONFIRMACAO_ENTREGA = "<SEGREDO_APP_CONFIRMACAO_ENTREGA>";

    /// <summary>
    /// The ordinal comparer makes keyId lookups exact and case-sensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Chaves { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [KEY_ID_APP_CONFIRMACAO_ENTREGA] = SEGREDO_APP_CONFIRMACAO_ENTREGA
    };
}
