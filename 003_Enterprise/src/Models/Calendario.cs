/*
 * Calendar keyed by Oid, with a parent calendar id and a collection of DiasDiferentes.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Calendario
{
    [Key]
    public int Oid { get; set; }
    public int OidCalendarioPai { get; set; }
    public ICollection<DiaDiferente> DiasDiferentes { get; set; }
}
