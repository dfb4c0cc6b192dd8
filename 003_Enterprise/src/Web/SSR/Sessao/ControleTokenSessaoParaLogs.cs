using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Enterprise.Web.SSR.Sessao;

/// <summary>
/// Tokens das sessoes abertas nas paginas de log. Registrado como singleton: as sessoes valem entre requisicoes.
/// </summary>
public class ControleTokenSessaoParaLogs : IControleTokenSessaoParaLogs
{
    private readonly ConcurrentDictionary<string, bool> _tokens = new();

    public bool ValidarSessao(string? token) => !string.IsNullOrEmpty(token) && _tokens.ContainsKey(token);

    public string CriarSessao()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = true;
        return token;
    }
}
