/*
 * Looks up one supplier by Oid and wraps the outcome in a ResultadoOperacao. A found row gives
 * success, no row gives a validation error, and any exception gives whatever
 * ObterResultadoOperacaoParaExcecao builds.
 */
using Enterprise.DB;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.Fornecedor;

/// <summary>
/// One supplier by its Oid, read from the supplier view FORNECEDOR_R.
/// </summary>
public class BuscarFornecedor
{
    public ResultadoOperacao<FornecedorOutput> Executar(int oid, EnterpriseDBContext dbContext)
    {
        try
        {
            var fornecedor = _BuscarNoBanco(oid, dbContext);

            // The only rule is that a row was found; for example, Oid 42 with no row yields
            // "Fornecedor 42 não encontrado.".
            var validacoes = new PipelineValidacoes<FornecedorOutput?>(fornecedor)
                .Adicionar(f => f != null, $"Fornecedor {oid} não encontrado.")
                .Executar();

            if (!validacoes.DadosValidos)
                return ResultadoOperacao<FornecedorOutput>.ErroValidacao(validacoes.Mensagem);

            return ResultadoOperacao<FornecedorOutput>.Sucesso(fornecedor!);
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<FornecedorOutput>.Obter(ex);
        }
    }

    private static FornecedorOutput? _BuscarNoBanco(int oid, EnterpriseDBContext dbContext)
    {
        // Reuses the listing's SELECT and narrows it with a parameterised Oid filter;
        // FirstOrDefault gives null when nothing matches.
        var sql = ListarFornecedores._MontarSelect()
            .Adicionar("AND F.OID = @Oid").AdicionarParametro("@Oid", oid);
        return sql.BuscarDados<FornecedorOutput>(dbContext).FirstOrDefault();
    }
}
