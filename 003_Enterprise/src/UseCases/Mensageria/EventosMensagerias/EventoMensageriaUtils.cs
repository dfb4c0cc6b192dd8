namespace Enterprise.UseCases.Mensageria.EventosMensagerias;

public static class EventoMensageriaUtils
{
    /// <summary>The masks of the event in Constantes.Mensageria.ModelosMensagens (case ignored); empty when it has none.</summary>
    public static List<string> ObterMascarasPorNomeInterno(string nomeInterno) =>
        ModeloMensagem.ModeloMensagemUtils.ObterModeloEventoPorNomeInterno(nomeInterno)?.Mascaras.ToList() ?? new List<string>();

    public static ResultadoOperacao<T> ErroValidacao<T>(string mensagem) => ResultadoOperacao<T>.ErroValidacao(mensagem);
}
