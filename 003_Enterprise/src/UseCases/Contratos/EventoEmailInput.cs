/*
 * Defines the e-mail payload: recipients, subject, body, base64 attachments, SMTP settings and
 * sender identifiers. TipoEmail travels as a string, while the enum TipoEmail has MENSAGERIA as
 * its only value.
 */
namespace Enterprise.UseCases.Contratos;

/// <summary>An e-mail to send: the payload queued by the messaging (ControleMensageria.PayloadEnvio) and produced to Kafka.</summary>
public class EventoEmailInput
{
    public string Remetente { get; set; }
    public List<string> Destinatarios { get; set; }
    public List<string> DestinatariosEmCopia { get; set; }
    public List<string> DestinatariosEmCopiaOculta { get; set; }
    public string Assunto { get; set; }
    public string CorpoMensagem { get; set; }
    public List<AnexoEmailInput> Anexos { get; set; }
    /// <summary>
    /// The SMTP server, port, user, password and TLS flags are part of each payload, so they are
    /// serialized wherever the payload goes.
    /// </summary>
    public string ServidorSMTP { get; set; }
    public int PortaSMTP { get; set; }
    public string Usuario { get; set; }
    public string Senha { get; set; }
    public bool SSLTLS { get; set; }
    public bool Autenticar { get; set; }
    public string TipoEmail { get; set; }
    public int IdentificadorTipoEmail { get; set; }
    public int OidUsuario { get; set; }
    public int OidEmpresa { get; set; }
}

public class AnexoEmailInput
{
    public string NomeArquivo { get; set; }
    /// <summary>Conteúdo em base64.</summary>
    public string Anexo { get; set; }
}

public enum TipoEmail
{
    MENSAGERIA
}
