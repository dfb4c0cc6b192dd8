/*
 * Order installment forecast in PREVCLICAD keyed by NUMPED plus NUMPARC, with an optional origin
 * document number.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("PREVCLICAD")]
[PrimaryKey(nameof(NumeroPedido), nameof(NumeroParcela))]
public class PrevisaoPedido
{
    [Column("NUMPED")]
    public int NumeroPedido { get; set; }
    [Column("NUMPARC")]
    public int NumeroParcela { get; set; }
    public int? DocOrigem { get; set; }
}
