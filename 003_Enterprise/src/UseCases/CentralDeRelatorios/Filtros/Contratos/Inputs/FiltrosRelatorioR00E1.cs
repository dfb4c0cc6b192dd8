/*
 * Report filters: a numeric report option, branch, suppliers, representatives, optional dates and
 * order number, a TPO list and the item situation. String options cover analytic mode,
 * manufacturer reference and long description.
 */
namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

/// <summary>Filtros do relatório R001E (PedidosComprasDataSet).</summary>
public record FiltrosRelatorioR00E1
{
    public int OpcaoRelatorio { get; init; }
    public string CodigoFilial { get; init; }
    public string[] Fornecedores { get; init; }
    public string[] Representantes { get; init; }
    public DateTime? DataInicial { get; init; }
    public DateTime? DataFinal { get; init; }
    public string RelatorioAnalitico { get; init; }
    public int? NumeroPedido { get; init; }
    public string[] Tpos { get; init; }
    public string SituacaoDoItem { get; init; }
    public string ImprimirReferenciaModeloCodigoFabricante { get; init; }
    public string ImprimirDescricaoLonga { get; init; }
}
