/*
 * Filters for report R0024: branch, carriers, load number, plate, optional emission and
 * delivery-forecast ranges, and observation. It also holds string options for the receipt alert,
 * page breaks by carrier or note, transfers, quote observation, hiding prices, long description
 * and physical-location description. The options are strings, not bools.
 */
namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

/// <summary>Filtros do relatório R0024 (MapaCargaEnderecoEntregaDataSet).</summary>
public record FiltrosRelatorioR0024
{
    public string Filial { get; init; }
    public string[] ListaTransportadoras { get; init; }
    public int? NumeroDaCarga { get; init; }
    public string Placa { get; init; }
    public DateTime? EmissaoInicial { get; init; }
    public DateTime? EmissaoFinal { get; init; }
    public DateTime? PrevisaoEntregaInicial { get; init; }
    public DateTime? PrevisaoEntregaFinal { get; init; }
    public string Observacao { get; init; }
    public string ImprimirAlertaRecebimentoEntrega { get; init; }
    public string QuebrarPaginaPorTransportadoraOuNotaFiscal { get; init; }
    public string SelecionarTransferencias { get; init; }
    public string ImprimirObsOrcamento { get; init; }
    public string InibirImpressaoPrecos { get; init; }
    public string ImprimirDescricaoLonga { get; init; }
    public string ImprimirDescricaoLocalFisico { get; init; }
}
