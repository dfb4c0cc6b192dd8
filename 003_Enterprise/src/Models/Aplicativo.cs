/*
 * Application keyed by Oid, with a name and an Excluido flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Aplicativo
{
    [Key]
    public int Oid { get; set; }
    public string Nome { get; set; }
    public bool Excluido { get; set; }
}
