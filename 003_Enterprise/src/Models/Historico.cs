/*
 * Stored text keyed by Oid.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Historico
{
    [Key]
    public int Oid { get; set; }
    public string Texto { get; set; }
}
