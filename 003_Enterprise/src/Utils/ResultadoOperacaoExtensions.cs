namespace Enterprise.Utils;

public static class ResultadoOperacaoExtensions
{
    /// <summary>Devolve o Resultado de um SUCESSO; em erro, lança ErroSistemaException com o erro do resultado.</summary>
    public static T RBang<T>(this ResultadoOperacao<T> resultado)
    {
        if (resultado.Status != StatusOperacao.SUCESSO)
            throw new ErroSistemaException(resultado.Erro ?? new ErroSistema { CodigoErro = "E0000", Mensagem = "Operação sem sucesso." });

        return resultado.Resultado;
    }
}
