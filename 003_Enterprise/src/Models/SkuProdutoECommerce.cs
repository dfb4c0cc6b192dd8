/*
 * Entity with only an integer Id, which is the key by convention.
 */
namespace Enterprise.Models;

public class SkuProdutoECommerce
{
    public int Id { get; set; }
}
