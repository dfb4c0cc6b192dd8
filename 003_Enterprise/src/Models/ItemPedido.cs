/*
 * Order line in ITEMCLICAD keyed by NUMPED plus ITEM, with the pickup branch from column
 * FILIALRETIRADA, a nullable FaturamentoDireto and a transfer branch.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("ITEMCLICAD")]
[PrimaryKey(nameof(NumeroPedido), nameof(NumeroItem))]
public class ItemPedido
{
    [Column("NUMPED")]
    public int NumeroPedido { get; set; }
    [Column("ITEM")]
    public int NumeroItem { get; set; }
    [Column("FILIALRETIRADA")]
    public string CodigoFilialRetirada { get; set; }
    public decimal? FaturamentoDireto { get; set; }
    public string FilialTransferencia { get; set; }
}
