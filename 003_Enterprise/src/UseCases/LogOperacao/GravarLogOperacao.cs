using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Utils;

namespace Enterprise.UseCases.LogOperacao;

public record GravarLogOperacaoInput
{
    public Operacao Tipo { get; set; }
    public string Historico { get; set; }
    public string HistoricoAlteracao { get; set; }
    public string Filial { get; set; }
    public string Opcao { get; set; }
    public string Arquivo { get; set; }
    public string Sistema { get; set; }
    public int UsuarioOid { get; set; }
}

/// <summary>
/// Writes one row of the operation log, stamped with the database clock, inside the transaction
/// the caller has open (the caller commits or rolls it back with its own changes).
/// </summary>
public class GravarLogOperacao
{
    public ResultadoOperacao<bool> Executar(GravarLogOperacaoInput input, EnterpriseDBContext dbContext, ITransactionContext transactionContext)
    {
        try
        {
            dbContext.LogOperacoes.Add(new RegistroLogOperacao
            {
                DataHora = new ObterDataHoraBD().Executar(dbContext),
                Tipo = input.Tipo.ToString(),
                Historico = input.Historico,
                HistoricoAlteracao = input.HistoricoAlteracao,
                Filial = input.Filial,
                Opcao = input.Opcao,
                Arquivo = input.Arquivo,
                Sistema = input.Sistema,
                UsuarioOid = input.UsuarioOid
            });
            dbContext.SaveChanges();
            return ResultadoOperacao<bool>.Sucesso(true);
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<bool>.Obter(ex);
        }
    }
}
