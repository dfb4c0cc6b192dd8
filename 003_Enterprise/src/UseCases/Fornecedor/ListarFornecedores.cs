using Enterprise.DB;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.Fornecedor;

/// <summary>
/// Supplier search on the supplier view FORNECEDOR_R, ordered by name. Every filter given must
/// match: cpfCnpjNome is a CPF/CNPJ when it holds only digits and punctuation (compared digit by
/// digit with the stored identifier), otherwise part of the name; codigoFornecedor is the
/// supplier's Oid; inscricaoEstadual must be equal.
/// </summary>
public class ListarFornecedores
{
    public ResultadoOperacao<ListarTodosFornecedoresOutput> Executar(
        string cpfCnpjNome,
        string codigoFornecedor,
        string inscricaoEstadual,
        EnterpriseDBContext dbContext)
    {
        try
        {
            var validacoes = new PipelineValidacoes<bool>(true)
                .Adicionar(_ => string.IsNullOrWhiteSpace(codigoFornecedor) || int.TryParse(codigoFornecedor.Trim(), out int codigo),
                    "Código do fornecedor deve ser numérico.")
                .Executar();

            if (!validacoes.DadosValidos)
                return ResultadoOperacao<ListarTodosFornecedoresOutput>.ErroValidacao(validacoes.Mensagem);

            return ResultadoOperacao<ListarTodosFornecedoresOutput>.Sucesso(new ListarTodosFornecedoresOutput
            {
                Fornecedores = _BuscarNoBanco(cpfCnpjNome, codigoFornecedor, inscricaoEstadual, dbContext)
            });
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<ListarTodosFornecedoresOutput>.Obter(ex);
        }
    }

    /// <summary>
    /// The select both supplier use cases read; the caller appends its WHERE conditions.
    /// </summary>
    internal static SqlTextBuilder _MontarSelect()
    {
        return new SqlTextBuilder()
            .Adicionar("SELECT F.OID Oid, F.NOME Nome, F.IDENTIFICADOR CpfCnpj, F.INSCRICAOESTADUAL InscricaoEstadual")
            .Adicionar("FROM FORNECEDOR_R F")
            .Adicionar("WHERE F.OID > 7");
    }

    private static List<FornecedorOutput> _BuscarNoBanco(
        string cpfCnpjNome, string codigoFornecedor, string inscricaoEstadual, EnterpriseDBContext dbContext)
    {
        var sql = _MontarSelect();

        if (!string.IsNullOrWhiteSpace(cpfCnpjNome))
        {
            var texto = cpfCnpjNome.Trim();
            var digitos = new string(texto.Where(char.IsDigit).ToArray());
            if (digitos.Length > 0 && texto.All(c => char.IsDigit(c) || c is '.' or '/' or '-' or ' '))
            {
                sql.Adicionar("AND REPLACE(REPLACE(REPLACE(F.IDENTIFICADOR, '.', ''), '/', ''), '-', '') = @CpfCnpj").AdicionarParametro("@CpfCnpj", digitos);
            }
            else
            {
                sql.Adicionar("AND UPPER(F.NOME) LIKE @Nome").AdicionarParametro("@Nome", $"%{texto.ToUpperInvariant()}%");
            }
        }

        if (!string.IsNullOrWhiteSpace(codigoFornecedor))
        {
            sql.Adicionar("AND F.OID = @Codigo").AdicionarParametro("@Codigo", int.Parse(codigoFornecedor.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(inscricaoEstadual))
        {
            sql.Adicionar("AND F.INSCRICAOESTADUAL = @InscricaoEstadual").AdicionarParametro("@InscricaoEstadual", inscricaoEstadual.Trim());
        }

        sql.Adicionar("ORDER BY F.NOME");
        return sql.BuscarDados<FornecedorOutput>(dbContext);
    }
}
