/*
 * DestinoImovel option with an Id, a name and an Inativo flag.
 */
namespace Enterprise.Models;

public class DestinoImovel
{
    public int Id { get; set; }
    public string Nome { get; set; }
    public bool Inativo { get; set; }
}
