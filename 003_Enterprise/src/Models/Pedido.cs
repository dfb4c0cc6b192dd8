/*
 * Client order header in PEDICLICAD keyed by NUMPED, with a client Oid and a branch.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("PEDICLICAD")]
public class Pedido
{
    [Key, Column("NUMPED")]
    public int NumeroPedido { get; set; }
    public int ClienteOid { get; set; }
    public string Filial { get; set; }
}
