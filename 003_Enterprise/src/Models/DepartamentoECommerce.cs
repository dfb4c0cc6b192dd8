/*
 * E-commerce department with Id, code and name, optionally tied to a platform Oid.
 */
namespace Enterprise.Models;

public class DepartamentoECommerce
{
    public int Id { get; set; }
    public string Codigo { get; set; }
    public string Nome { get; set; }
    public int? PlataformaECommerceOid { get; set; }
}
