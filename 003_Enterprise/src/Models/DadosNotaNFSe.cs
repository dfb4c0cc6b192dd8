/*
 * Holds an NFS-e's data under OidDocDeOrigem. It starts with byte-sized codes for purpose, final
 * operation, governmental entity, governmental operation and recipient, followed by the operation
 * code, redutor percentage, NBS code, CBS/IBS CST and classification, and the CBS/IBS base. IBS
 * Estado, IBS Municipio and CBS each get a percentage, reduction, effective rate and value, plus
 * the IBS total and the governmental rates and values. It ends with the access key, the NFS-e
 * number, IdNFSePlugNotas, ProtocoloPlugNotas, and the cancellation and authorization times.
 */
namespace Enterprise.Models;

public class DadosNotaNFSe
{
    public int OidDocDeOrigem { get; set; }
    /// <summary>
    /// These codes are nullable bytes, so each one holds 0 to 255 or null.
    /// </summary>
    public byte? FinalidadeNFSe { get; set; }
    public byte? IndicadorOperacaoFinal { get; set; }
    public string CodigoOperacao { get; set; }
    public byte? TipoEnteGovernamental { get; set; }
    public byte? TipoOperacaoGovernamental { get; set; }
    public decimal? PercentualRedutor { get; set; }
    public byte? IndicadorDestinatario { get; set; }
    public string CodigoNBS { get; set; }
    public string CSTCBSIBS { get; set; }
    public string CodigoClassificacaoTributariaCBSIBS { get; set; }
    public decimal? ValorBaseCalculoCBSIBS { get; set; }
    public decimal? PercentualIBSEstado { get; set; }
    public decimal? PercentualReducaoAliquotaEstado { get; set; }
    public decimal? AliquotaEfetivaEstado { get; set; }
    public decimal? ValorIBSEstado { get; set; }
    public decimal? PercentualIBSMunicipio { get; set; }
    public decimal? PercentualReducaoAliquotaMunicipio { get; set; }
    public decimal? AliquotaEfetivaMunicipio { get; set; }
    public decimal? ValorIBSMunicipio { get; set; }
    public decimal? ValorIBSTotal { get; set; }
    public decimal? PercentualCBS { get; set; }
    public decimal? PercentualReducaoAliquotaCBS { get; set; }
    public decimal? AliquotaEfetivaCBS { get; set; }
    public decimal? ValorCBS { get; set; }
    public decimal? AliquotaGovernamentalIBSEstado { get; set; }
    public decimal? ValorGovernamentalIBSEstado { get; set; }
    public decimal? AliquotaGovernamentalIBSMunicipio { get; set; }
    public decimal? ValorGovernamentalIBSMunicipio { get; set; }
    public decimal? AliquotaGovernamentalCBS { get; set; }
    public decimal? ValorGovernamentalCBS { get; set; }
    public string ChaveDeAcesso { get; set; }
    public string NumeroNFSe { get; set; }
    public string IdNFSePlugNotas { get; set; }
    public string ProtocoloPlugNotas { get; set; }
    public DateTime? DataCancelamento { get; set; }
    public DateTime? DataHoraAutorizacao { get; set; }
}
