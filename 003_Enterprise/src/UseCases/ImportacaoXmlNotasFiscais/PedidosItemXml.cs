#nullable enable

using System;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>
    /// Para enviar requisições em json associando os pedidos de venda aos itens do xml.
    /// </summary>
    public record PedidosItemXml
    {
        /// <summary>
        /// Número do item associado a um ou mais pedidos.
        /// </summary>
        public int NumeroItem { get; set; }

        /// <summary>
        /// Números dos pedidos de venda associados ao item.
        /// </summary>
        public Int32[]? NumeroPedido { get; set; }
    }
}
