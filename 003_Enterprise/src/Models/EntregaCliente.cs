/*
 * Delivery address for an order item: street, number, complement, district, city, state and CEP,
 * with an optional NumeroPedido.
 */
namespace Enterprise.Models;

public class EntregaCliente
{
    public string Item { get; set; }
    public string Endereco { get; set; }
    public string NumeroEntrega { get; set; }
    public int? NumeroPedido { get; set; }
    public string Complemento { get; set; }
    public string Bairro { get; set; }
    public string Cidade { get; set; }
    public string Estado { get; set; }
    public string Cep { get; set; }
}
