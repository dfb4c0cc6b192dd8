/*
 * Maps COMPLEMENTOPRODUTO keyed by CODPRO, which also joins to Produto, so each product has at
 * most one row. It adds the manufacturer code, a long description, box settings and an optional
 * VendaMinima.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("COMPLEMENTOPRODUTO")]
public class ComplementoProduto
{
    [Key, Column("CODPRO")]
    public string CodigoProduto { get; set; }
    [Column("CODPROFABRICANTE")]
    public string CodigoProdutoNoFabricante { get; set; }
    public string DescricaoLonga { get; set; }
    public decimal DigitarQuantidadeItensNoCaixa { get; set; }
    public bool BoqueiaCodigoBarrasCaixa { get; set; }
    public decimal? VendaMinima { get; set; }
    [ForeignKey(nameof(CodigoProduto))]
    public Produto Produto { get; set; }
}
