
/*
 * One history entry for a ControleMensageria, linked by IdControleMensageria, with its time,
 * status, response, note and user.
 */
namespace Enterprise.Models;

public class ControleMensageriaHistorico
{
    public int Id { get; set; }
    public int IdControleMensageria { get; set; }
    public DateTime CriadoEm { get; set; }
    public string Status { get; set; }
    public string RetornoRequisicao { get; set; }
    public string Observacao { get; set; }
    public int OidUsuario { get; set; }
}
