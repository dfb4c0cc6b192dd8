
/*
 * Message template, optionally tied to an event. It holds a branch, subject, message text, a
 * second TextoWhatsapp text, an active flag, a user Oid, and creation and update times.
 */
namespace Enterprise.Models;

public class ModeloMensagem
{
    public int Id { get; set; }
    public int? IdEvento { get; set; }
    public string codigoFilial { get; set; }
    public string Assunto { get; set; }
    public string TextoMensagem { get; set; }
    public string TextoWhatsapp { get; set; }
    public bool Ativo { get; set; }
    public int OidUsuario { get; set; }
    public DateTime DataCriacao { get; set; }
    public DateTime DataAtualizacao { get; set; }
}
