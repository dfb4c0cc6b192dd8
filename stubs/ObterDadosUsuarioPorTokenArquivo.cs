// STAND-IN (stubs/): the real sign-in service is not part of this repository. This plain stand-in resolves a bearer
// token to a UsuarioLogado from the small file stubs/usuarios-token.txt (copied next to the program). An absent or
// unknown token gives a UsuarioLogado with no user (never null), so the use cases refuse as they are written.
using Enterprise.Web;

namespace Enterprise.UseCases.Usuario;

public class ObterDadosUsuarioPorTokenArquivo : IObterDadosUsuarioPorToken
{
    public const string ARQUIVO = "usuarios-token.txt";

    public UsuarioLogado Executar(string? token)
    {
        var caminho = Path.Combine(AppContext.BaseDirectory, ARQUIVO);
        if (string.IsNullOrWhiteSpace(token) || !File.Exists(caminho))
            return new UsuarioLogado();

        // Linha: token;oidUsuario;nome;codigoFilial:oidFilial,codigoFilial:oidFilial
        foreach (var linha in File.ReadAllLines(caminho))
        {
            var campos = linha.Split(';');
            if (linha.StartsWith('#') || campos.Length < 4 || campos[0].Trim() != token.Trim())
                continue;

            return new UsuarioLogado
            {
                OidUsuario = int.Parse(campos[1]),
                Nome = campos[2].Trim(),
                Logado = true,
                FiliaisAutorizadas = campos[3].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(f => f.Split(':'))
                    .Select(f => new UsuarioLogado.FilialAutorizada { Codigo = f[0], Oid = int.Parse(f[1]) })
                    .ToList()
            };
        }

        return new UsuarioLogado();
    }
}
