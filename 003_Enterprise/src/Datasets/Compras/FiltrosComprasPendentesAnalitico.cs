/*
 * Init-only filter values: array filters and dates left unset stay null, and the option fields are
 * plain strings.
 */
namespace Enterprise.Datasets.Compras;

/// <summary>Filtros de ComprasPendentesAnaliticoDataSet (que os recebe como object).</summary>
public record FiltrosComprasPendentesAnalitico
{
    /// <summary>
    /// Record equality compares these arrays by reference, so two filters holding equal contents in
    /// separate arrays are not equal.
    /// </summary>
    public string[] Filiais { get; init; }
    public string[] Vendedores { get; init; }
    public int[] Fornecedores { get; init; }
    public string[] Compradores { get; init; }
    public DateTime? DataInicial { get; init; }
    public DateTime? DataFinal { get; init; }
    public string ImprimeCustoUltimaCompra { get; init; }
    public string AbaterReservasDeDeposito { get; init; }
    public string ConsiderearPedidosDeTransferencia { get; init; }
    public string OrdemRelatorio { get; init; }
}
