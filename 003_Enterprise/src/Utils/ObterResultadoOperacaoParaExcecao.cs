using Enterprise.Logging;
using Enterprise.UseCases.Erros;
using Enterprise.Validacoes;

namespace Enterprise.Utils;

public static class ObterResultadoOperacaoParaExcecao<T>
{
    /// <summary>
    /// ErroSistemaException mantém o próprio erro; ValidacaoException vira erro de validação
    /// (E000A); qualquer outra exceção vira E0000 e tem a pilha completa gravada no log.
    /// </summary>
    public static ResultadoOperacao<T> Obter(Exception ex)
    {
        if (ex is ErroSistemaException erroSistema)
            return ResultadoOperacao<T>.Falha(erroSistema.Erro);

        if (ex is ValidacaoException)
            return ResultadoOperacao<T>.ErroValidacao(ex.Message);

        new Log(nameof(ObterResultadoOperacaoParaExcecao<T>)).Error(ObterStackTraceCompleta.Obter(ex));
        return ResultadoOperacao<T>.Falha(new ErroSistema
        {
            CodigoErro = "E0000",
            Mensagem = new ObterMensagemErro().Executar("E0000", new Dictionary<string, string> { { "%mensagem", ex.Message } })
        });
    }
}
