/*
 * Filters for report R002A: offers, suppliers, classes, string options and a validity date. The
 * date is non-nullable, so leaving it unset yields DateTime.MinValue.
 */
namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

/// <summary>Filtros do relatório R002A (ListaDeOfertaDataset).</summary>
public record FiltrosRelatorioR002A
{
    public string[] ListaOfertas { get; init; }
    public string[] ListaFornecedores { get; init; }
    public string[] Classes { get; init; }
    public DateTime DataEntreValidadeInicialFinal { get; init; }
    public string PrecoOfertaMaiorQueZero { get; init; }
    public string ImprimirDescricaoLonga { get; init; }
}
