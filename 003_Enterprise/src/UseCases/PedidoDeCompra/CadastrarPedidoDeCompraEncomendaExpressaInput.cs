/*
 * Plain data records with settable properties and value-based equality: an input record, an output
 * record that wraps a list of items, and two standalone return shapes that nothing here links to
 * the others.
 */
using System.Collections.Generic;

namespace Enterprise.UseCases.PedidoDeCompra
{
    public record RetornoFilialRetirada
    {
        public int OidFilialRetirada { get; set; }
        public string FilialRetirada { get; set; }
        public string Comprador { get; set; }
    };

    public record RetornoFornecedores
    {
        public int OidFornecedor { get; set; }
        public int QuantidadeFilialRetirada { get; set; }
    };

    public record CadastrarPedidoDeCompraEncomendaExpressaInput
    {
        public int NumeroPedido { get; set;}
        public int UsuarioOid { get; set;}
        public string CodigoFilial { get; set;}
        public string NomeSistema { get; set;}
        public string VersaoSistema { get; set; }
    };

    public record CadastrarPedidoDeCompraEncomendaExpressaOutput
    {
        /// <summary>
        /// This list is not initialised, so it stays null until a caller assigns one.
        /// </summary>
        public List<CadastrarPedidoDeCompraEncomendaExpressaOutputItem> Pedidos { get; set;}
    };

    /// <summary>
    /// Each item pairs one order number with one supplier oid and branch code, so one output can
    /// carry several of them.
    /// </summary>
    public record CadastrarPedidoDeCompraEncomendaExpressaOutputItem
    {
        public int NumeroPedido { get; set; }
        public int OidFornecedor { get; set; }
        public string CodigoFilial { get; set; }
    };
}
