/*
 * TPO table row keyed by Oid, with a hierarchy number and an AceitaLancamento flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("TPO")]
public class TPO
{
    [Key]
    public int Oid { get; set; }
    public string HierarquiaNumero { get; set; }
    public bool AceitaLancamento { get; set; }
}
