
/*
 * One processing record linked by IdProcessamentoNeoCredit: status Oid and status text, score,
 * merito, demerito, approved limit, history text, processing time, and the JSON sent and received.
 */
namespace Enterprise.Models;

public class HistoricoProcessamentoNeoCredit
{
    public int Id { get; set; }
    public int IdProcessamentoNeoCredit { get; set; }
    public int OidStatus { get; set; }
    public string StatusNeocredit { get; set; }
    public int? Score { get; set; }
    public string Merito { get; set; }
    public string Demerito { get; set; }
    public decimal? LimiteAprovado { get; set; }
    public string Historico { get; set; }
    public DateTime? DataProcessamento { get; set; }
    public string JsonEnvio { get; set; }
    public string JsonRetorno { get; set; }
}
