/*
 * Maps COMUNICACAO: a Valor string attached to an item through RITEM under a category through
 * RTIPO, keyed by Oid.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("COMUNICACAO")]
public class Comunicacao
{
    [Key]
    public int Oid { get; set; }
    [Column("RITEM")]
    public int ItemOid { get; set; }
    [Column("RTIPO")]
    public int CategoriaOid { get; set; }
    public string Valor { get; set; }
}
