/*
 * Maps ITEMFATURADO with the composite key NumeroCarga (column NUMEROLISTA), NumeroPedido (column
 * PEDIDO) and Item, so each triple is unique; branch and Roteirizador ride along.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("ITEMFATURADO")]
[PrimaryKey(nameof(NumeroCarga), nameof(NumeroPedido), nameof(Item))]
public class ItemFaturado
{
    [Column("NUMEROLISTA")]
    public int NumeroCarga { get; set; }
    [Column("PEDIDO")]
    public int NumeroPedido { get; set; }
    public int Item { get; set; }
    public string CodigoFilial { get; set; }
    public int? Roteirizador { get; set; }
}
