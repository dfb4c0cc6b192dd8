
/*
 * Tracks one outgoing message: channel, payload sent and request response, status, event and
 * template ids, send and delivery times, attempt count, source item payload and a note.
 */
namespace Enterprise.Models;

public class ControleMensageria
{
    public int Id { get; set; }
    public int OidUsuario { get; set; }
    public DateTime CriadoEm { get; set; }
    public string Canal { get; set; }
    public string PayloadEnvio { get; set; }
    public string RetornoRequisicao { get; set; }
    public string Status { get; set; }
    public int IdEvento { get; set; }
    public int IdModeloMensagem { get; set; }
    public DateTime? EnviadoEm { get; set; }
    public DateTime? EntregueEm { get; set; }
    public int Tentativas { get; set; }
    public string PayloadEntradaItem { get; set; }
    public string Observacao { get; set; }
}
