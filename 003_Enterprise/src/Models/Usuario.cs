using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Usuario
{
    [Key]
    public int Oid { get; set; }
    public string Nome { get; set; }
}
