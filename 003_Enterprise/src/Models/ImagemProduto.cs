/*
 * Image or video bytes for a product code, with a name, an optional Ordem and a Video flag.
 */
namespace Enterprise.Models;

public class ImagemProduto
{
    public string CodigoProduto { get; set; }
    public string NomeDaImagem { get; set; }
    public int? Ordem { get; set; }
    public byte[] ImagemDoProduto { get; set; }
    public int Id { get; set; }
    public bool? Video { get; set; }
}
