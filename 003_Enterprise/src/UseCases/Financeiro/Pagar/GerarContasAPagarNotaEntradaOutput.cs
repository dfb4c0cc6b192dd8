/*
 * Mutable record holding an id, a number, a due date and an amount for one payable.
 */
namespace Enterprise.UseCases.Financeiro.Pagar;

public record GerarContasAPagarNotaEntradaOutput
{
	public int Oid { get; set; }
	public string Numero { get; set; }
	public DateTime Vencimento { get; set; }
	public decimal Valor { get; set; }
	
}
