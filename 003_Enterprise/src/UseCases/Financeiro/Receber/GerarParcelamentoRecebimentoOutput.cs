namespace Enterprise.UseCases.Financeiro.Receber;

/// <summary>
/// One generated instalment of a split receivable, with its type, number, due date and amount.
/// </summary>
public record GerarParcelamentoRecebimentoOutput
{
    public int TipoParcelaOid { get; set; }
    public string Numero { get; set; }
    public DateTime DataVencimento { get; set; }
    public decimal Valor { get; set; }
}
