/*
 * A user's favourite report, identified by report code, with its creation time.
 */
namespace Enterprise.Models;

public class RelatoriosFavoritos
{
    public int Id { get; set; }
    public string CodigoRelatorio { get; set; }
    public int OidUsuario { get; set; }
    public DateTime DataCriacao { get; set; }
}
