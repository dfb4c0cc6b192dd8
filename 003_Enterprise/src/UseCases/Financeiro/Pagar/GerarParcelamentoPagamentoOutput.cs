/*
 * One generated installment: its type id, suffixed number, due date and rounded amount.
 */
namespace Enterprise.UseCases.Financeiro.Pagar;

public record GerarParcelamentoPagamentoOutput
{
	public int TipoParcelaOid { get; set; }
	public string Numero { get; set; }
	public DateTime DataVencimento { get; set; }
	public decimal Valor { get; set; }
	
}
