/*
 * Supplier purchase order: branch, buyer, supplier, TPO, payment terms, order and forecast dates,
 * freight, three observation lines, carrier, installment count, currency, value, first payment
 * date and supply branch. Deposito, TipoFreteCIF and FretePorPeso are plain bools, so they read
 * false when not set.
 */
namespace Enterprise.Models;

public class PedidoFornecedor
{
    public int NumeroPedido { get; set; }
    public string CodigoFilial { get; set; }
    public string CodigoComprador { get; set; }
    public int? OidFornecedor { get; set; }
    public string TPO { get; set; }
    public DateTime? DataPedido { get; set; }
    public int? OidCondicaoPagamento { get; set; }
    public DateTime? DataPrevisaoFaturamento { get; set; }
    public DateTime? DataPrevisaoEntrega { get; set; }
    public decimal? ValorFrete { get; set; }
    public string Observacao { get; set; }
    public string Observacao2 { get; set; }
    public string Observacao3 { get; set; }
    public string Transportadora { get; set; }
    public int? QuantidadeParcelasGeradas { get; set; }
    public int? OidMoeda { get; set; }
    public decimal? ValorPedido { get; set; }
    public DateTime? DataPrimeiroPagamento { get; set; }
    public string FilialAbastecimento { get; set; }
    public bool Deposito { get; set; }
    public bool TipoFreteCIF { get; set; }
    public bool FretePorPeso { get; set; }
}
