/*
 * Holds the outcome of a cursor operation: a success flag, the returned values with record and
 * column counts, a status and an optional error.
 */
namespace Enterprise.Fox;

public sealed class ResultadoOperacaoFoxCursor
{
    public bool Resultado { get; set; }
    public object?[]? Valores { get; set; }
    public int NumeroRegistros { get; set; }
    public int NumeroColunas { get; set; }
    public StatusOperacao Status { get; set; }
    public ErroSistema? Erro { get; set; }

    /// <summary>
    /// Sets only Status and Erro, so Resultado stays false, Valores stays null and both counts stay
    /// zero; Mensagem gets the full stack trace and CodigoErro is empty.
    /// </summary>
    public static ResultadoOperacaoFoxCursor ObterResultadoExcecao(Exception exception)
    {
        ResultadoOperacaoFoxCursor retorno = new()
        {
            Status = StatusOperacao.ERRO,
            Erro = new ErroSistema
            {
                CodigoErro = string.Empty,
                Mensagem = Enterprise.Logging.ObterStackTraceCompleta.Obter(exception)
            }
        };
        return retorno;
    }
}
