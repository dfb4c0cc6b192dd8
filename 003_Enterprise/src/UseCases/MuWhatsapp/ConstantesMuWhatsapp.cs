using Enterprise.Utils;

namespace Enterprise.UseCases.MuWhatsapp;

public class ConstantesMuWhatsapp
{
    public const string SecreteKey = "YOUR_SECRET_KEY";
    /// <summary>
    /// This is the port fallback that GetUrlApiMuWhatsapp uses.
    /// </summary>
    public const string portaApiMuWhatsapp = "21465";
    public const string SessaoPadrao = "SessaoPadrao";
    public const string HostApiMuWhatsapp = "localhost";
    public const string PortaApiMuWhatsapp = "21465";
    public const string prefixoVendedor = "Vendedor_";
    public const string prefixoFilial = "Filial_";
    public const string QrCodeVazio = "eyJzdGF0dXMiOiJJTklUSUFMSVpJTkciLCJtZXNzYWdlIjoiUVJDb2RlIGlzIG5vdCBhdmFpbGFibGUuLi4ifQ==";

    public static string GetUrlApiMuWhatsapp()
    {
        var host = Env._("MU_WHATSAPP_API_HOST");
        var port = Env._("MU_WHATSAPP_API_PORT");

        if (string.IsNullOrEmpty(host))
        {
            var variaveisHost = ConfigEnv.LerVariaveisDoConfigEnv("MU_WHATSAPP_API_HOST");
            host = variaveisHost.ContainsKey("MU_WHATSAPP_API_HOST")
                ? variaveisHost["MU_WHATSAPP_API_HOST"]
                : HostApiMuWhatsapp;
        }

        if (string.IsNullOrEmpty(port))
        {
            var variaveisPorta = ConfigEnv.LerVariaveisDoConfigEnv("MU_WHATSAPP_API_PORT");
            port = variaveisPorta.ContainsKey("MU_WHATSAPP_API_PORT")
                ? variaveisPorta["MU_WHATSAPP_API_PORT"]
                : portaApiMuWhatsapp;
        }

        if (!host.StartsWith("http://") && !host.StartsWith("https://"))
        {
            host = "http://" + host;
        }

        return host + ":" + port;
    }

    public static class Tipos
    {
        public const string Vendedor = "VENDEDOR";
        public const string SessaoPadrao = "SESSAOPADRAO";
        public const string Filial = "FILIAL";
        /// <summary>
        /// The lookup is case-sensitive, so callers upper-case input before calling validarTipo. A
        /// null value simply is not found.
        /// </summary>
        public static readonly HashSet<string> Todos = new() { Vendedor, SessaoPadrao, Filial };

        public static bool validarTipo(string valor)
        {
            return Todos.Contains(valor);
        }

        public static List<string> Listar()
        {
            return Todos.ToList();
        }
    }

    public static class StatusSessao
    {
        public const string Configurado = "CONFIGURADO";
        public const string Desconectado = "DESCONECTADO";
        public const string AguardandoLeituraQrCode = "AGUARDANDO_LEITURA_QRCODE";
        public const string Desconhecido = "DESCONHECIDO";
        public const string Desconfigurado = "DESCONFIGURADO";
        public const string Erro = "ERRO";
        /// <summary>
        /// validarStatus expects these exact upper-case strings.
        /// </summary>
        public static readonly HashSet<string> Todos = new() { Configurado, Desconectado, AguardandoLeituraQrCode, Desconhecido, Desconfigurado, Erro };

        public static bool validarStatus(string valor)
        {
            return Todos.Contains(valor);
        }

        public static List<string> Listar()
        {
            return Todos.ToList();
        }
    }

    /// <summary>
    /// Numeric acknowledgement levels 0 to 3, each paired by name with a description string.
    /// DescricaoDesconhecido has no numeric counterpart here.
    /// </summary>
    public static class Ack
    {
        public const int NaoEnviado = 0;
        public const int Enviado = 1;
        public const int Recebido = 2;
        public const int Visualizado = 3;
        public const string DescricaoNaoEnviado = "NAO_ENVIADO";
        public const string DescricaoEnviado = "ENVIADO";
        public const string DescricaoRecebido = "RECEBIDO";
        public const string DescricaoVisualizado = "VISUALIZADO";
        public const string DescricaoDesconhecido = "DESCONHECIDO";
    }
}
