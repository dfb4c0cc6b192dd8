/*
 * Definition keyed by Oid, with a Valor, that Aditivo rows point to.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class DadoAdicional
{
    [Key]
    public int Oid { get; set; }
    public string Valor { get; set; }
}
