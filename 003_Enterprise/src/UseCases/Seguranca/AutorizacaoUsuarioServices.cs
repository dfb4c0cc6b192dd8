/*
 * Checks which branches the logged user may act on, using only the FiliaisAutorizadas list carried
 * by UsuarioLogado. Every check goes through _Filiais, which yields nothing unless OidUsuario is
 * positive, so a user without an Oid is authorised for no branch. The Pipeline methods return null
 * on success or an error message, so callers can chain them.
 */
using Enterprise.DB;
using Enterprise.Web;

namespace Enterprise.UseCases.Seguranca;

public interface IAutorizacaoUsuarioServices
{
    UsuarioLogado UsuarioLogado { get; }
    bool ValidarPermissaoFiliais(params string[] codigosFiliais);
    string? ValidarUsuarioAcessoFiliaisPipeline();
    string? ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(string[]? codigosFiliais, EnterpriseDBContext? dbContext = null);
    string? ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(int[]? oidsFiliais);
    List<string> ObterCodigosFiliaisAutorizadasNaEmpresa(string[]? codigosFiliais);
    List<int> ObterOidsFiliaisAutorizadasNaEmpresa(int[]? oidsFiliais);
}

/// <summary>
/// Filiais da empresa em que o usuario logado esta autorizado (<see cref="UsuarioLogado.FiliaisAutorizadas"/>).
/// </summary>
public class AutorizacaoUsuarioServices : IAutorizacaoUsuarioServices
{
    public UsuarioLogado UsuarioLogado { get; }

    public AutorizacaoUsuarioServices(UsuarioLogado usuarioLogado)
    {
        // A null user is replaced by a new one, so UsuarioLogado is never null in the later
        // checks.
        UsuarioLogado = usuarioLogado ?? new UsuarioLogado();
    }

    private IEnumerable<UsuarioLogado.FilialAutorizada> _Filiais()
        => UsuarioLogado.OidUsuario > 0 ? UsuarioLogado.FiliaisAutorizadas ?? new() : Enumerable.Empty<UsuarioLogado.FilialAutorizada>();

    public bool ValidarPermissaoFiliais(params string[] codigosFiliais)
    {
        // Codes compare case-insensitively: with "F01" authorised, "f01" passes. A null array, an
        // empty one or any null entry fails.
        var autorizadas = _Filiais().Select(f => f.Codigo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return codigosFiliais != null && codigosFiliais.Length > 0 && codigosFiliais.All(c => c != null && autorizadas.Contains(c));
    }

    public string? ValidarUsuarioAcessoFiliaisPipeline()
    {
        if (!(UsuarioLogado.OidUsuario > 0))
            return "Não foi possível obter o OidUsuario através do Token.";

        return _Filiais().Any() ? null : "Usuário não possui filiais autorizadas.";
    }

    public string? ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(string[]? codigosFiliais, EnterpriseDBContext? dbContext = null)
    {
        var erro = ValidarUsuarioAcessoFiliaisPipeline();
        // When no codes are given there is nothing more to check, so only the user-level error, if
        // any, comes back.
        if (erro != null || codigosFiliais == null || codigosFiliais.Length == 0)
            return erro;

        return ValidarPermissaoFiliais(codigosFiliais)
            ? null
            : $"Usuário não tem autorização na(s) filial(is) [{string.Join(", ", codigosFiliais)}].";
    }

    public string? ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(int[]? oidsFiliais)
    {
        var erro = ValidarUsuarioAcessoFiliaisPipeline();
        if (erro != null || oidsFiliais == null || oidsFiliais.Length == 0)
            return erro;

        // Every requested Oid must be authorised: with {1, 2} authorised, the request [1, 3] fails
        // and the message lists the whole request as "[1, 3]".
        var autorizadas = _Filiais().Select(f => f.Oid).ToHashSet();
        return oidsFiliais.All(autorizadas.Contains)
            ? null
            : $"Usuário não tem autorização na(s) filial(is) [{string.Join(", ", oidsFiliais)}].";
    }

    /// <summary>Sem filtro: todas as filiais autorizadas; com filtro: as do filtro que sao autorizadas.</summary>
    public List<string> ObterCodigosFiliaisAutorizadasNaEmpresa(string[]? codigosFiliais)
        => _Filiais().Select(f => f.Codigo)
            .Where(c => codigosFiliais == null || codigosFiliais.Length == 0 || codigosFiliais.Contains(c, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Same as the code variant but by Oid with default equality: no filter gives every authorised
    /// Oid, and a filter keeps only those that are also authorised, without duplicates.
    /// </summary>
    public List<int> ObterOidsFiliaisAutorizadasNaEmpresa(int[]? oidsFiliais)
        => _Filiais().Select(f => f.Oid)
            .Where(o => oidsFiliais == null || oidsFiliais.Length == 0 || oidsFiliais.Contains(o))
            .Distinct().ToList();
}
