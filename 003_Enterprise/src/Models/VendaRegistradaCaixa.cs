/*
 * Cash-register sale in VENDASSCAD keyed by NUMORD, tied to the order NUMPED and a branch.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("VENDASSCAD")]
public class VendaRegistradaCaixa
{
    [Key, Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    [Column("NUMPED")]
    public int NumeroPedido { get; set; }
    public string CodigoFilial { get; set; }
}
