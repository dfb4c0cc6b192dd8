/*
 * Person keyed by Oid, with a name and a company name.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Pessoa
{
    [Key]
    public int Oid { get; set; }
    public string Nome { get; set; }
    public string RazaoSocial { get; set; }
}
