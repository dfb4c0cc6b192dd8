/*
 * Decides whose addresses to read, runs a parameterized SQL query through SqlTextBuilder, and
 * returns the Oid and state initials of each address, optionally only the first. Exceptions become
 * a failed result.
 */
using Enterprise.DB;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Endereco;

public record ObterEnderecosPessoaInput
{
    public int OidPessoa { get; set; }
    /// <summary>A branch code: the branch's addresses, when OidPessoa is not given.</summary>
    public string CodigoFilial { get; set; }
    /// <summary>Only addresses of these classifications (e.g. Oid.Classificacao.Endereco.COMERCIAL); all when empty.</summary>
    public int[] OidClassificacaoEndereco { get; set; }
    public bool RetornarSomenteUm { get; set; }
}

public record EnderecoPessoaOutput
{
    public int Oid { get; set; }
    public string SiglaUF { get; set; }
}

/// <summary>The addresses of a person (or of a branch), oldest first, with the state (UF) of their city.</summary>
public class ObterEnderecosPessoa
{
    public ResultadoOperacao<List<EnderecoPessoaOutput>> Executar(ObterEnderecosPessoaInput input, EnterpriseDBContext dbContext)
    {
        try
        {
            // OidPessoa wins when it is positive or when no branch code is given; otherwise the
            // branch's Oid is used. Example: OidPessoa 0 with CodigoFilial "01" reads the
            // addresses of that branch's Oid. An unknown code gives 0, so the query filters on
            // RITEM = 0.
            var oidPessoa = input.OidPessoa > 0 || string.IsNullOrWhiteSpace(input.CodigoFilial)
                ? input.OidPessoa
                : dbContext.Filiais.AsNoTracking().Where(f => f.CodigoFilial == input.CodigoFilial).Select(f => f.Oid).FirstOrDefault();

            var sql = new SqlTextBuilder()
                .Adicionar("SELECT EN.OID Oid, PR.SIGLA SiglaUF")
                .Adicionar("FROM ENDERECO_R EN")
                .Adicionar(" LEFT JOIN CIDADE_R CI ON CI.OID = EN.RCIDADE")
                .Adicionar(" LEFT JOIN PROVINCIA_R PR ON PR.OID = CI.RPROVINCIA")
                .Adicionar("WHERE EN.RITEM = @OidPessoa")
                .AdicionarParametro("@OidPessoa", oidPessoa)
                .AdicionarAndCondicao("EN.RCLASSIFICACAO", input.OidClassificacaoEndereco, "=")
                .Adicionar("ORDER BY EN.OID");

            var enderecos = sql.BuscarDados<EnderecoPessoaOutput>(dbContext);
            // Take(1) on a list sorted by EN.OID gives the lowest-Oid address, or an empty list
            // when nothing matches.
            return ResultadoOperacao<List<EnderecoPessoaOutput>>.Sucesso(input.RetornarSomenteUm ? enderecos.Take(1).ToList() : enderecos);
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<List<EnderecoPessoaOutput>>.Obter(ex);
        }
    }
}
