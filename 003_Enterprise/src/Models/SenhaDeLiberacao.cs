/*
 * Pairs a CodigoSenha with a NomeAutorizado; both are plain strings.
 */
namespace Enterprise.Models;

public class SenhaDeLiberacao
{
    public string CodigoSenha { get; set; }
    public string NomeAutorizado { get; set; }
}
