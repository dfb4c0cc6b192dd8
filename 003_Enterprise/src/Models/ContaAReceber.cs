/*
 * Receivable keyed by Oid under EF's default key generation, with client, emitente, situation and
 * type Oids. Unlike ContaAPagar, its due date, amount and CreditoAcumulado are nullable, so
 * readers must handle missing values.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class ContaAReceber
{
    [Key]
    public int Oid { get; set; }
    public string Codigo { get; set; }
    public string Serie { get; set; }
    public int ClienteOid { get; set; }
    public int EmitenteOid { get; set; }
    public int SituacaoOid { get; set; }
    public SituacaoPrevisao SituacaoPrevisao { get; set; }
    public int TipoOid { get; set; }
    public DateTime? Vencimento { get; set; }
    public decimal? ValorNaMoeda1 { get; set; }
    public decimal? CreditoAcumulado { get; set; }
}
