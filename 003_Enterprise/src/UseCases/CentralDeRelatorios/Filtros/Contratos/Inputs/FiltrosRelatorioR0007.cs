/*
 * Filters for report R0007: branch, optional date range, product codes, currency, and string
 * options for ICMS, for only items with movement, and for the model. The records are init-only.
 */
namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

/// <summary>Filtros do relatório R0007 (CustoMedioAnaliticoDataSet).</summary>
public record FiltrosRelatorioR0007
{
    public string FilialFiltro { get; init; }
    public DateTime? DataInicial { get; init; }
    public DateTime? DataFinal { get; init; }
    public string[] Produtos { get; init; }
    public string Moeda { get; init; }
    public string ComIcms { get; init; }
    public string SoItensMovimentacao { get; init; }
    public string Modelo { get; init; }
}
