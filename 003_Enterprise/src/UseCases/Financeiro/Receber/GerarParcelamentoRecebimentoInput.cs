namespace Enterprise.UseCases.Financeiro.Receber;

/// <summary>
/// Input for splitting a receivable total into instalments for one branch.
/// </summary>
public record GerarParcelamentoRecebimentoInput
{
    public int FilialOid { get; set; }
    public DateTime DataReferencia { get; set; }
    public int? FormaDePagarOid { get; set; }
    public DateTime? DataVencimento { get; set; }
    public string NumeroInicial { get; set; }
    public bool DesdobramentoAlfanumerico { get; set; }
    public decimal ValorTotal { get; set; }
}
