/*
 * Constants for ETL signing: an enabled flag, a timestamp window in seconds, and a single
 * keyId-to-secret map with case-sensitive keys.
 */
namespace Enterprise.Web.Seguranca;

/// <summary>
/// Configuracao da assinatura ETL: habilitacao, janela de timestamp e chaves aceitas.
/// </summary>
public static class EtlAssinaturaConfiguracao
{
    public const bool       ETL_ASSINATURA_HABILITADA    = true;
    /// <summary>
    /// GerenciadorSessaoETL also uses this value as the inactivity timeout for an active load: 300
    /// seconds, which is five minutes.
    /// </summary>
    public const int        ETL_JANELA_TIMESTAMP_SEGUNDOS = 300;

    public const string ETL_COMPANY_KEY_ID     = "etl-interno-v1";
    public const string ETL_COMPANY_KEY_SECRET = "<ETL_COMPANY_KEY_SECRET>";

    public static readonly IReadOnlyDictionary<string, string> ETL_COMPANY_KEYS = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [ETL_COMPANY_KEY_ID] = ETL_COMPANY_KEY_SECRET
    };
}
