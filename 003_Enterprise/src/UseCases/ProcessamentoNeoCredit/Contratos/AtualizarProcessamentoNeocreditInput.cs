namespace Enterprise.UseCases.ProcessamentoNeoCredit.Contratos;

/// <summary>A status update of a credit analysis; each field goes into the history row of the same name.</summary>
public class AtualizarProcessamentoNeocreditInput
{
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

public class ProcessamentoNeocreditOutput
{
    public Models.ProcessamentoNeoCredit Processamento { get; set; }
}
