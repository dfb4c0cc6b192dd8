using Enterprise.Web;

namespace Enterprise.UseCases.Usuario;

public interface IObterDadosUsuarioPorToken
{
    /// <summary>Nunca retorna nulo: token ausente ou desconhecido da um usuario sem OidUsuario.</summary>
    UsuarioLogado Executar(string? token);
}
