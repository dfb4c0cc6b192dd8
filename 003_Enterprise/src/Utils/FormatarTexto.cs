namespace Enterprise.Utils;

public static class FormatarTexto
{
    /// <summary>The text cut to at most tamanhoMaximo characters.</summary>
    public static string TruncarTexto(string texto, int tamanhoMaximo) =>
        texto == null || texto.Length <= tamanhoMaximo ? texto : texto[..tamanhoMaximo];
}
