namespace Enterprise.Logging;

public static class ObterStackTraceCompleta
{
    /// <summary>Tipo, mensagem e pilha da exceção e de todas as internas.</summary>
    public static string Obter(Exception ex) => ex.ToString();
}
