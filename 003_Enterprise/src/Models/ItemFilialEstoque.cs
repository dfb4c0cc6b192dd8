/*
 * Per-branch product row in ITEMFILEST, keyed by CODPRO plus FILIAL. The Produto navigation joins
 * on that same CODPRO, and VendaMinima may be null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("ITEMFILEST")]
[PrimaryKey(nameof(CodigoProduto), nameof(CodigoFilial))]
public class ItemFilialEstoque
{
    [Column("CODPRO")]
    public string CodigoProduto { get; set; }
    [Column("FILIAL")]
    public string CodigoFilial { get; set; }
    public decimal? VendaMinima { get; set; }
    [ForeignKey(nameof(CodigoProduto))]
    public Produto Produto { get; set; }
}
