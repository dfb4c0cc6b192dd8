/*
 * Per-note IBS and CBS totals under NumeroDeOrdem, led by the triggering municipality code, the
 * governmental entity and operation types and the redutor percentage. The totals cover Imposto
 * Seletivo, the IBS/CBS base, deferral and amount for estado, municipio and CBS, the IBS total,
 * monophasic IBS and CBS, and the note itself. The debit and credit note types and
 * CompetenciaApuracao are free strings.
 */
namespace Enterprise.Models;

public class DadosNotaTributos
{
    public int NumeroDeOrdem { get; set; }
    public int? CodigoMunicipioFatoGeradorIBS { get; set; }
    public byte? TipoEnteGovernamental { get; set; }
    public decimal? PercentualRedutor { get; set; }
    public decimal? TotalImpostoSeletivo { get; set; }
    public decimal? TotalBaseCalculoIBSCBS { get; set; }
    public decimal? TotalDiferimentoEstado { get; set; }
    public decimal? TotalIBSEstado { get; set; }
    public decimal? TotalDiferimentoMunicipio { get; set; }
    public decimal? TotalIBSMunicipio { get; set; }
    public decimal? TotalIBS { get; set; }
    public decimal? TotalDiferimentoCBS { get; set; }
    public decimal? TotalCBS { get; set; }
    public decimal? TotalIBSMonofasico { get; set; }
    public decimal? TotalCBSMonofasica { get; set; }
    public decimal? TotalNotaFiscal { get; set; }
    public byte? TipoOperacaoGovernamental { get; set; }
    public string TipoNotaFiscalDebito { get; set; }
    public string CompetenciaApuracao { get; set; }
    public string TipoNotaFiscalCredito { get; set; }
}
