/*
 * Entity with only an integer Id, which EF treats as the key by convention.
 */
namespace Enterprise.Models;

public class ProdutoECommerce
{
    public int Id { get; set; }
}
