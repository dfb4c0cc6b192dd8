/*
 * Links a superior and an inferior Categoria by Oid, with a navigation to each side.
 */
namespace Enterprise.Models;

public class Descendencia
{
    public int Oid { get; set; }
    public int OidCategoriaSuperior { get; set; }
    public int OidCategoriaInferior { get; set; }
    public Categoria CategoriaInferior { get; set; }
    public Categoria CategoriaSuperior { get; set; }
}
