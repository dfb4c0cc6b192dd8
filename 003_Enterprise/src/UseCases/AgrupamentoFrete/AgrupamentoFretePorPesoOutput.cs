/*
 * Result shape for freight grouped by weight: a list of rows, each pairing an optional supplier
 * and branch with an optional decimal value.
 */
namespace Enterprise.UseCases.AgrupamentoFrete;

public record AgrupamentoFretePorPesoOutput
{
    public List<AgrupamentoFretePorPesoOutputItem> DadosAgrupamento { get; set; }
}

public record AgrupamentoFretePorPesoOutputItem
{
    public int? Oid { get; set; }
    public int? OidFornecedor { get; set; }
    public string RazaoSocial { get; set; }
    public string Identificador { get; set; }
    public int? OidFilial { get; set; }
    public string Filial { get; set; }
    public string FilialNome { get; set; }
    public decimal? Valor { get; set; }
}
