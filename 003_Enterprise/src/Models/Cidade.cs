/*
 * City keyed by Oid that holds only its name.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Cidade
{
    [Key]
    public int Oid { get; set; }
    public string Nome { get; set; }
}
