using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Usuario
{
    [Key]
    public int Oid { get; set; }
    public string Nome { get; set; }
    /// <summary>The branch the user works in when none is given (ObterEmpresaUsuarioLogado).</summary>
    public int? OidFilialPadrao { get; set; }
}
