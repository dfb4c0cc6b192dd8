/*
 * Creates a session token and checks a given, possibly null, token.
 */
namespace Enterprise.Web.SSR.Sessao;

public interface IControleTokenSessaoParaLogs
{
    bool ValidarSessao(string? token);
    string CriarSessao();
}
