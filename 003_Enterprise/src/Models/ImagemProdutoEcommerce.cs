/*
 * Image bytes and catalog URL for a ProdutoECommerce, linked by ProdutoECommerceId, with its
 * position in Ordem.
 */
namespace Enterprise.Models;

public class ImagemProdutoEcommerce
{
    public int Id { get; set; }
    public int ProdutoECommerceId { get; set; }
    public byte[] Imagem { get; set; }
    public string UrlImagemCatalogo { get; set; }
    public int Ordem { get; set; }
    public ProdutoECommerce ProdutoECommerce { get; set; }
}
