/*
 * Maps HISTENTCAD: entries keyed by Id by convention, with several allowed per NUMORD, each having
 * an optional date, a TIPOHIST value and an optional SaiuParaEntrega flag.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("HISTENTCAD")]
public class HistoricoAtendimentoExpedicao
{
    public int Id { get; set; }
    [Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    public DateTime? DataHistorico { get; set; }
    [Column("TIPOHIST")]
    public string TipoHistorico { get; set; }
    public bool? SaiuParaEntrega { get; set; }
}
