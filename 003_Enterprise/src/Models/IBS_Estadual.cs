/*
 * IBS rate for a UF valid from DataInicioVigencia to DataFimVigencia, with a reference variation
 * percentage and the last update's time and user.
 */
namespace Enterprise.Models;

public class IBS_Estadual
{
    public int Id { get; set; }
    public string UF { get; set; }
    public decimal PercentualIBS { get; set; }
    public decimal PercentualVariacaoAliqReferencia { get; set; }
    public DateTime DataInicioVigencia { get; set; }
    public DateTime DataFimVigencia { get; set; }
    public DateTime? AtualizadoEm { get; set; }
    public int? AtualizadoPor { get; set; }
}
