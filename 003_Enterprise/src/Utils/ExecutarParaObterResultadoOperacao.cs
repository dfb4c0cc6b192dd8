using Enterprise.Validacoes;

namespace Enterprise.Utils;

public static class ExecutarParaObterResultadoOperacao
{
    /// <summary>
    /// Valida; com dados inválidos devolve um erro de validação (E000A) sem processar. Com dados
    /// válidos processa e devolve SUCESSO; uma exceção vira o resultado de ObterResultadoOperacaoParaExcecao.
    /// </summary>
    public static ResultadoOperacao<TOut> Executar<TIn, TOut>(TIn input,
        Func<TIn, ResultadoValidacao<bool>> validar, Func<TIn, TOut> processar)
    {
        try
        {
            var validacao = validar(input);
            if (!validacao.DadosValidos)
                return ResultadoOperacao<TOut>.ErroValidacao(validacao.Mensagem);

            return ResultadoOperacao<TOut>.Sucesso(processar(input));
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<TOut>.Obter(ex);
        }
    }
}
