/*
 * Named date in a Calendario with an optional category and date; OidCalendario is required.
 */
namespace Enterprise.Models;

public class DiaDiferente
{
    public int Oid { get; set; }
    public int? OidCategoria { get; set; }
    public int OidCalendario { get; set; }
    public string Nome { get; set; }
    public DateTime? Data { get; set; }
    public Calendario Calendario { get; set; }
}
