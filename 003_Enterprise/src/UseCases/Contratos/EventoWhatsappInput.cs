namespace Enterprise.UseCases.Contratos;

/// <summary>A WhatsApp message to send, as the messaging queues it (ControleMensageria.PayloadEnvio).</summary>
public class EventoWhatsappInput
{
    public string Telefone { get; set; }
    public List<string> ListaTelefoneCopia { get; set; }
    public List<AnexoWhatsappInput> Anexos { get; set; }
    public string Mensagem { get; set; }
    public bool EnviarSomenteAnexosComLegenda { get; set; }
    /// <summary>FILIAL or PADRAO.</summary>
    public string TipoMensagem { get; set; }
    /// <summary>Oid of the branch for FILIAL, else 0.</summary>
    public int IdentificadorTipoMensagem { get; set; }
}

public class AnexoWhatsappInput
{
    public string NomeArquivo { get; set; }
    /// <summary>Conteúdo em base64.</summary>
    public string Anexo { get; set; }
}
