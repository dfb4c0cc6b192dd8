/*
 * Company keyed by Oid with a name; Filial rows point to it.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Empresa
{
    [Key]
    public int Oid { get; set; }
    public string Nome { get; set; }
}
