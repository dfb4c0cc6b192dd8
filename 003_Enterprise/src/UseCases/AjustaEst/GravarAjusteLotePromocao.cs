/*
 * Writes reserved and sold quantities back onto promotion batch rows inside one transaction. Each
 * input item is matched against an existing row, that row's two quantities are overwritten and
 * saved, and the transaction is committed only after the whole list is processed. Any exception
 * rolls back all items and becomes a failure result.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.AjustaEst;

public class GravarAjusteLotePromocao
{
    public ResultadoOperacao<bool> Executar(List<GravarLotePromocaoInput> input, EnterpriseDBContext dbContext, ITransactionContext transactionContext)
    {

        try
        {
            // The transaction has to start first because the Resultado initializer below runs
            // _AtualizarLista, so every per-item save falls inside it.
            transactionContext.BeginTransaction(dbContext);

            var result = new ResultadoOperacao<bool>
            {
                Status = StatusOperacao.SUCESSO,
                Resultado = _AtualizarLista(input, dbContext),
                Erro = null
            };

            transactionContext.Commit();

            return result;
        }
        catch (Exception excecao)
        {
            transactionContext.Rollback();

            return ObterResultadoOperacaoParaExcecao<bool>.Obter(excecao);
        }
    }

    private bool _AtualizarLista(List<GravarLotePromocaoInput> input, EnterpriseDBContext dbContext)
    {
        foreach (var item in input)
        {
            // A row is updated only when all four fields match, and an item with no matching row
            // is skipped without error.
            var loteAtualizar = dbContext.LotesPromocoes.FirstOrDefault(p => p.Id == item.Oid
                                                                          && p.OidPromocao == item.OidPromocao
                                                                          && p.CodigoProduto == item.CodigoProduto
                                                                          && p.LoteInterno == item.LoteInterno);
            if (loteAtualizar != null)
            {
                loteAtualizar.QuantidadeReservada = item.QuantidadeReservada;
                loteAtualizar.QuantidadeVendida = item.QuantidadeVendida;
                
                // Saving per item still stays within the open transaction, so an exception on the
                // third item also discards the first two.
                dbContext.SaveChanges();
            }
        }
        // The result is true however many rows matched, even for an empty list, while a null list
        // throws in the foreach and is rolled back.
        return true;
    }
}
