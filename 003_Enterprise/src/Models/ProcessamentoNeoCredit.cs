/*
 * Processing status row with an update time. Historicos loads the history rows whose processing-id
 * foreign key equals this Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

public class ProcessamentoNeoCredit
{
    public int Id { get; set; }
    public int OidStatus { get; set; }
    public string StatusNeocredit { get; set; }
    public DateTime AtualizadoEm { get; set; }
    [ForeignKey(nameof(HistoricoProcessamentoNeoCredit.IdProcessamentoNeoCredit))]
    public List<HistoricoProcessamentoNeoCredit> Historicos { get; set; }
}
