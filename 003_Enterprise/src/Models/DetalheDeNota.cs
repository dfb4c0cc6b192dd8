/*
 * One detail line of a note: quantity, description and unit price. Its document, unit and product
 * Oids are nullable, so the DocumentoDeOrigem and Unidade navigations are optional.
 */
namespace Enterprise.Models;

public class DetalheDeNota
{
    public int Oid { get; set; }
    public int? DocumentoDeOrigemOid { get; set; }
    public int? UnidadeOid { get; set; }
    public int? ProdutoOid { get; set; }
    public decimal? Quantidade { get; set; }
    public string Descricao { get; set; }
    public decimal? ValorUnitario { get; set; }
    public DocumentoDeOrigem DocumentoDeOrigem { get; set; }
    public Unidade Unidade { get; set; }
}
