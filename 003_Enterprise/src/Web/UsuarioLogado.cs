namespace Enterprise.Web;

/// <summary>
/// Usuario da requisicao, obtido do token por <see cref="Enterprise.UseCases.Usuario.IObterDadosUsuarioPorToken"/>.
/// Sem token valido: OidUsuario nulo e Logado falso.
/// </summary>
public class UsuarioLogado
{
    public int? OidUsuario { get; set; }
    public string? Nome { get; set; }
    public bool Logado { get; set; }
    public List<FilialAutorizada> FiliaisAutorizadas { get; set; } = new();

    public class FilialAutorizada
    {
        public int Oid { get; set; }
        public string Codigo { get; set; } = string.Empty;
    }
}
