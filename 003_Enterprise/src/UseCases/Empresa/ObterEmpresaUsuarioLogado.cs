/*
 * Reads the user without tracking, then checks that its default branch exists. Neither query is
 * wrapped in try, so database exceptions reach the caller.
 */
using Enterprise.DB;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Empresa;

public record ObterEmpresaUsuarioLogadoOutput
{
    public int OidFilialPadraoUsuario { get; set; }
}

/// <summary>The user's default branch; an error when the user or its default branch is not found.</summary>
public class ObterEmpresaUsuarioLogado
{
    public ResultadoOperacao<ObterEmpresaUsuarioLogadoOutput> Executar(int usuarioOid, EnterpriseDBContext dbContext)
    {
        var usuario = dbContext.Usuarios.AsNoTracking().FirstOrDefault(u => u.Oid == usuarioOid);
        if (usuario == null)
            return ResultadoOperacao<ObterEmpresaUsuarioLogadoOutput>.ErroValidacao($"Usuário de Oid [{usuarioOid}] não encontrado.");

        // A null OidFilialPadrao becomes 0 here. Unless a branch with Oid 0 exists, Any then fails
        // and the caller gets the no-default-branch error.
        var filialOid = usuario.OidFilialPadrao.GetValueOrDefault();
        if (!dbContext.Filiais.Any(f => f.Oid == filialOid))
            return ResultadoOperacao<ObterEmpresaUsuarioLogadoOutput>.ErroValidacao($"Usuário de Oid [{usuarioOid}] não tem filial padrão.");

        return ResultadoOperacao<ObterEmpresaUsuarioLogadoOutput>.Sucesso(new ObterEmpresaUsuarioLogadoOutput { OidFilialPadraoUsuario = filialOid });
    }
}
