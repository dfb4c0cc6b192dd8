/*
 * Request to split ValorTotal either through a payment form or into a single installment due on
 * DataVencimento. Ids of 7 or below are treated as not informed.
 */
namespace Enterprise.UseCases.Financeiro.Pagar;

public record GerarParcelamentoPagamentoInput
{
	public int FilialOid { get; set; }
	public DateTime DataReferencia { get; set; }
	public int? FormaDePagarOid { get; set; }
	public DateTime? DataVencimento { get; set; }
	public string NumeroInicial { get; set; }
	public bool DesdobramentoAlfanumerico { get; set; }
	public decimal ValorTotal { get; set; }
	public DateTime? DataChegada { get; set; }
	public int? FornecedorOid { get; set; }
	
}
