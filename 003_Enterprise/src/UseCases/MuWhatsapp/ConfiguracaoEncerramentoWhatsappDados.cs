namespace Enterprise.UseCases.MuWhatsapp;

/// <summary>
/// Settings for closing WhatsApp sessions: when idle, and at a scheduled time. Stored as the
/// document "whatsapp" of the collection whatsapp_settings (ConfiguracaoEncerramentoWhatsappMongo).
/// </summary>
public class ConfiguracaoEncerramentoWhatsapp
{
    public BlocoOciosidadeWhatsapp ociosidade { get; set; } = new();
    public BlocoEncerramentoGeralWhatsapp encerramentoGeral { get; set; } = new();
    public DateTime? atualizadoEm { get; set; }
    public string atualizadoPor { get; set; }

    /// <summary>Both closings switched off.</summary>
    public static ConfiguracaoEncerramentoWhatsapp Padrao() => new();
}

/// <summary>Closing of sessions that sent nothing for minutosSemEnvio minutes.</summary>
public class BlocoOciosidadeWhatsapp
{
    public bool ativo { get; set; }
    public int minutosSemEnvio { get; set; }
    public List<string> tipos { get; set; } = new();
    public bool? preservarSessao { get; set; } = true;
    public List<string> sessoesPreservadas { get; set; } = new();
}
