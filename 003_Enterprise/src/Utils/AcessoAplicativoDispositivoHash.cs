/*
 * Computes and checks a lowercase hex HMAC-SHA256 over an application id, device id and situation.
 * The key comes from a variable lookup through ObterChave, which logs and throws when the key is
 * missing. Conferir recomputes the hash and compares it with a stored one.
 */
using Enterprise.Logging;

namespace Enterprise.Utils;

using System;
using System.Security.Cryptography;
using System.Text;

public static class AcessoAplicativoDispositivoHash
{
    /* nomes/mensagem p/ var. de ambiente (secret) */
    public const string NOME_VARIAVEL_CHAVE = "ACESSO_DISPOSITIVO_HMAC_CHAVE";
    public const string MENSAGEM_CHAVE_NAO_CONFIGURADA = "Chave HMAC do controle de acesso não configurada.";

    public static string Calcular(int oidAplicativo, string idDispositivo, string situacao)
    {
        return Calcular(ObterChave(Env._), oidAplicativo, idDispositivo, situacao);
    }

    public static string Calcular(string chave, int oidAplicativo, string idDispositivo, string situacao)
    {
        // The fields are joined with '|', so 7, "abc" and "A" give "7|abc|A". Both the key and
        // this text are UTF-8 encoded.
        string vinculoAuditoria = $"{oidAplicativo}|{idDispositivo}|{situacao}";

        using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(chave)))
        {
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(vinculoAuditoria));
            // The 32-byte digest becomes 64 lowercase hex characters, so a stored hash in
            // uppercase never matches.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }

    public static bool Conferir(int oidAplicativo, string idDispositivo, string situacao,
        string hashArmazenado)
    {
        // The key is read before the empty check, so a missing key throws even when the stored
        // hash is empty.
        string recalculado = Calcular(oidAplicativo, idDispositivo, situacao);
        if (string.IsNullOrEmpty(hashArmazenado))
        {
            return false;
        }

        // FixedTimeEquals returns false when the lengths differ, and otherwise takes the same time
        // wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(recalculado),
            Encoding.UTF8.GetBytes(hashArmazenado));
    }

    public static string ObterChave(Func<string, string> lerVariavel)
    {
        string chave = lerVariavel != null ? lerVariavel(NOME_VARIAVEL_CHAVE) : null;
        if (string.IsNullOrWhiteSpace(chave))
        {
            Log logger = new Log("AcessoAplicativoDispositivoHash", null, false, false);
            logger.Error("Variavel de ambiente " + NOME_VARIAVEL_CHAVE +
                         " nao definida: as rotas de AcessoAplicativoDispositivo nao podem calcular nem conferir o Hash.");

            throw new ErroSistemaException(new ErroSistema()
            {
                CodigoErro = "E0000",
                Mensagem = MENSAGEM_CHAVE_NAO_CONFIGURADA
            });
        }

        return chave;
    }
}
