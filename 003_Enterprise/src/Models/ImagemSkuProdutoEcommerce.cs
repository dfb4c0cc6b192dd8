/*
 * Same shape as ImagemProdutoEcommerce but for one SKU: image bytes, catalog URL and Ordem, linked
 * by SkuProdutoECommerceId.
 */
namespace Enterprise.Models;

public class ImagemSkuProdutoEcommerce
{
    public int Id { get; set; }
    public int SkuProdutoECommerceId { get; set; }
    public byte[] Imagem { get; set; }
    public string UrlImagemCatalogo { get; set; }
    public int Ordem { get; set; }
    public SkuProdutoECommerce SkuProdutoECommerce { get; set; }
}
