/*
 * Row shape of the receivables search result; unlike the payables row, it has no Chegada date and
 * names a Cliente where that row names a Fornecedor.
 */
namespace Enterprise.UseCases.Financeiro.Receber;

/// <summary>One receivable found: the columns the search selects.</summary>
public record ListarContasAReceberParaPesquisaOutput
{
    public int Oid { get; set; }
    public string Numero { get; set; }
    public DateTime Emissao { get; set; }
    public DateTime Vencimento { get; set; }
    public decimal Valor { get; set; }
    public string Filial { get; set; }
    public string Cliente { get; set; }
}
