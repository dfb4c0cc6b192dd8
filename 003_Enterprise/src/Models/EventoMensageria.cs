
/*
 * Messaging event with display and internal names, an Ativo flag and separate e-mail and WhatsApp
 * switches.
 */
namespace Enterprise.Models;

public class EventoMensageria
{
    public int Id { get; set; }
    public string Nome { get; set; }
    public string NomeInterno { get; set; }
    public bool Ativo { get; set; }
    public bool EnviarEmail { get; set; }
    public bool EnviarWhatsapp { get; set; }
}
