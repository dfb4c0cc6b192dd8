namespace Enterprise.UseCases.Financeiro.Pagar;

/// <summary>
/// Filters of the payables search; a filter left empty (null, "" or a Valor of 0) is not applied.
/// </summary>
public record ListarContasAPagarParaPesquisaInput
{
    public string Numero { get; set; }
    public DateTime? EmissaoInicial { get; set; }
    public DateTime? EmissaoFinal { get; set; }
    public DateTime? ChegadaInicial { get; set; }
    public DateTime? ChegadaFinal { get; set; }
    public DateTime? VencimentoInicial { get; set; }
    public DateTime? VencimentoFinal { get; set; }
    public decimal Valor { get; set; }
    public int[] FilialOid { get; set; }
    public int? NumeroPagina { get; set; }
    public int? TamanhoPagina { get; set; }
    public DateTime? DataHoraConsulta { get; set; }
}
