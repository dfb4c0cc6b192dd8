/*
 * Pesquisa row with an external code, creation time, branch and optional supplier value. It holds
 * the supplier, unit and payment form both as nullable Oids and as navigations.
 */
namespace Enterprise.Models;

public class Pesquisa
{
    public int Oid { get; set; }
    public string CodigoExterno { get; set; }
    public DateTime CriadoEm { get; set; }
    public int? FornecedorOid { get; set; }
    public int? UnidadeOid { get; set; }
    public int? FormaDePagarOid { get; set; }
    public string CodigoFilial { get; set; }
    public decimal? ValorFornecedor { get; set; }
    public Fornecedor Fornecedor { get; set; }
    public Unidade Unidade { get; set; }
    public FormaDePagar FormaDePagar { get; set; }
}
