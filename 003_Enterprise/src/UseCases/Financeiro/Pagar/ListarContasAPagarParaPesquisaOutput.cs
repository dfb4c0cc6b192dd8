/*
 * Row shape of the payables search result, with settable properties only; Chegada is the one date
 * that may be null.
 */
namespace Enterprise.UseCases.Financeiro.Pagar;

/// <summary>One payable found: the columns the search selects.</summary>
public record ListarContasAPagarParaPesquisaOutput
{
    public int Oid { get; set; }
    public string Numero { get; set; }
    public DateTime Emissao { get; set; }
    public DateTime? Chegada { get; set; }
    public DateTime Vencimento { get; set; }
    public decimal Valor { get; set; }
    public string Filial { get; set; }
    public string Fornecedor { get; set; }
}
