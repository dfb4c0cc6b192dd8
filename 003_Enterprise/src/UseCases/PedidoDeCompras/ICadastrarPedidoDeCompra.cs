/*
 * Contract for registering a purchase order, where the caller passes in the database context,
 * transaction context and cost calculator on each call.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.UseCases.PedidoDeCompras.Contratos;
using Enterprise.UseCases.SrvCusto;

namespace Enterprise.UseCases.PedidoDeCompras;

public interface ICadastrarPedidoDeCompra
{
    public ResultadoOperacao<CadastrarPedidoDeCompraOutput> Executar(PedidoDeCompraInput dados, EnterpriseDBContext dBContext, ITransactionContext transactionContext, ICalcularCustos calcularCustos);
}
