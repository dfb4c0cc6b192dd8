/*
 * Customer name, address, district, city, UF, CEP and phone tied to a NumeroPedido, with no
 * mapping attributes.
 */
namespace Enterprise.Models;

public class ClienteNota
{
    public int NumeroPedido { get; set; }
    public string Nome { get; set; }
    public string Endereco { get; set; }
    public string Bairro { get; set; }
    public string Cidade { get; set; }
    public string Uf { get; set; }
    public string Cep { get; set; }
    public string Telefone { get; set; }
}
