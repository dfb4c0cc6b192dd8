/*
 * One installment of a payment form, keyed by FormaDePagarOid plus Ordem, with a day type, an
 * optional day count, a shift, a type and an optional percentage.
 */
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[PrimaryKey(nameof(FormaDePagarOid), nameof(Ordem))]
public class Parcela
{
    public int FormaDePagarOid { get; set; }
    public int Ordem { get; set; }
    public int DatabaseOid { get; set; }
    public int TipoDeDiasOid { get; set; }
    public int? NumeroDeDias { get; set; }
    public int DeslocamentoOid { get; set; }
    public int TipoOid { get; set; }
    public decimal? Percentual { get; set; }
}
