/*
 * Verifies signed device-access requests against a key table built by MontarChavesEfetivas.
 * Validar runs the cheap checks first (keys, headers, known keyId, timestamp within 300 seconds
 * either way), then records the nonce, and only then recomputes and compares the signature. Used
 * nonces live in a per-instance dictionary, so a replayed nonce is caught by any instance that
 * already saw it, such as the shared Instancia.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Enterprise.Web.Contratos;

namespace Enterprise.Web.Seguranca;

/// <summary>
/// Confere a assinatura das rotas de acesso de dispositivo, no mesmo esquema da assinatura ETL
/// (<see cref="EtlAssinaturaHeadersFactory.CalcularAssinatura"/>): cabecalhos obrigatorios, keyId conhecido, timestamp
/// dentro da janela, nonce de uso unico e comparacao em tempo constante.
/// </summary>
public class ValidadorAssinaturaAcessoDispositivo
{
    public const int JANELA_TIMESTAMP_SEGUNDOS = 300;

    public static ValidadorAssinaturaAcessoDispositivo Instancia { get; } = new();

    /// <summary>
    /// Maps "keyId:nonce" to the time the entry may be swept; the keyId prefix keeps equal nonces
    /// under different keys apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _noncesUtilizados = new();
    private readonly ConcurrentDictionary<string, bool> _keyIdsAvisados = new();

    public record Resultado(bool Valida, string? Motivo, bool ChavesConfiguradas);

    /// <summary>
    /// Chaves embutidas mais as da variavel, no formato "keyId=segredo;keyId2=segredo2". Uma entrada da variavel com
    /// keyId embutido e ignorada (vale a embutida) e volta em <paramref name="keyIdsIgnorados"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MontarChavesEfetivas(
        IReadOnlyDictionary<string, string> embutidas,
        string? valorVariavel,
        out IEnumerable<string> keyIdsIgnorados)
    {
        // The built-in keys are copied first, so the variable can add keyIds but never replace
        // one.
        var chaves = new Dictionary<string, string>(embutidas, StringComparer.Ordinal);
        var ignorados = new List<string>();

        foreach (var entrada in (valorVariavel ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits at the first "=" only, so a secret may contain "=": "k1=ab==" gives keyId k1
            // and secret "ab==". Entries without "=", or with an empty side, are skipped.
            var partes = entrada.Split('=', 2, StringSplitOptions.TrimEntries);
            if (partes.Length != 2 || partes[0].Length == 0 || partes[1].Length == 0)
                continue;

            if (embutidas.ContainsKey(partes[0]))
                ignorados.Add(partes[0]);
            else
                chaves[partes[0]] = partes[1];
        }

        keyIdsIgnorados = ignorados;
        return chaves;
    }

    /// <summary>
    /// True only the first time for each keyId in this instance, so an ignored keyId can be
    /// reported once.
    /// </summary>
    public bool PrimeiroAvisoKeyIdIgnorado(string keyId) => _keyIdsAvisados.TryAdd(keyId, true);

    public Resultado Validar(RequisicaoAssinada requisicao, IReadOnlyDictionary<string, string> chaves, DateTimeOffset agora)
    {
        // The only result with ChavesConfiguradas false, so callers can tell missing setup from a
        // bad request.
        if (chaves == null || chaves.Count == 0)
            return new Resultado(false, "Nenhuma chave de assinatura configurada.", false);

        if (string.IsNullOrWhiteSpace(requisicao.KeyId) || string.IsNullOrWhiteSpace(requisicao.Timestamp)
            || string.IsNullOrWhiteSpace(requisicao.Nonce) || string.IsNullOrWhiteSpace(requisicao.Assinatura))
            return new Resultado(false, "Headers de segurança ausentes. Envie X-Api-KeyId, X-Api-Timestamp, X-Api-Nonce e X-Api-Signature.", true);

        if (!chaves.TryGetValue(requisicao.KeyId, out var segredo) || string.IsNullOrWhiteSpace(segredo))
            return new Resultado(false, "KeyId de assinatura inválido.", true);

        // Keeps the seconds within what DateTimeOffset can hold, because FromUnixTimeSeconds
        // throws outside that range.
        if (!long.TryParse(requisicao.Timestamp, out var segundos)
            || segundos < DateTimeOffset.MinValue.ToUnixTimeSeconds() || segundos > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            return new Resultado(false, "Timestamp de assinatura inválido.", true);

        var janela = TimeSpan.FromSeconds(JANELA_TIMESTAMP_SEGUNDOS);
        // Duration makes the check symmetric: with agora at 1000, timestamps from 700 to 1300 pass
        // and 1301 fails.
        if ((agora - DateTimeOffset.FromUnixTimeSeconds(segundos)).Duration() > janela)
            return new Resultado(false, "Timestamp de assinatura expirado.", true);

        // The nonce is recorded before the signature is checked, so it is used up even when the
        // signature then fails.
        if (!_RegistrarNonceSeInedito(requisicao.KeyId + ":" + requisicao.Nonce, agora.Add(janela), agora))
            return new Resultado(false, "Nonce de assinatura já utilizado.", true);

        // The body enters the signed string as its SHA-256 hash in base64url, and the timestamp
        // enters as the raw header text.
        var esperada = EtlAssinaturaHeadersFactory.CalcularAssinatura(
            segredo,
            requisicao.Metodo,
            requisicao.Path,
            requisicao.Query,
            B64Url.Encode(SHA256.HashData(requisicao.Corpo)),
            requisicao.Timestamp,
            requisicao.Nonce,
            requisicao.KeyId);

        // FixedTimeEquals returns false at once for different lengths; for equal lengths, its time
        // does not depend on where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(esperada), Encoding.UTF8.GetBytes(requisicao.Assinatura)))
            return new Resultado(false, "Assinatura inválida.", true);

        return new Resultado(true, null, true);
    }

    private bool _RegistrarNonceSeInedito(string chave, DateTimeOffset expiraEm, DateTimeOffset agora)
    {
        // Each call first sweeps out expired nonces; removing entries from a ConcurrentDictionary
        // while enumerating it is allowed.
        foreach (var item in _noncesUtilizados)
        {
            if (item.Value <= agora)
                _noncesUtilizados.TryRemove(item.Key, out _);
        }

        if (_noncesUtilizados.TryAdd(chave, expiraEm))
            return true;

        // A key still present after the sweep is reused only if its expiry has passed. TryUpdate
        // compares against the value just read, so when two callers race, only one succeeds.
        return _noncesUtilizados.TryGetValue(chave, out var expiraAtual) && expiraAtual <= agora
            && _noncesUtilizados.TryUpdate(chave, expiraEm, expiraAtual);
    }
}
