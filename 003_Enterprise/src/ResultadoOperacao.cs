/*
 * Wraps a use case's outcome as either success with a value or failure with an ErroSistema, built
 * through the static factories. A failure leaves Resultado at default, which is null for reference
 * types, so callers should check Status first.
 */
using Enterprise.UseCases.Erros;

namespace Enterprise;

public enum StatusOperacao
{
    SUCESSO,
    ERRO
}

public class ResultadoOperacao<T>
{
    public StatusOperacao Status { get; set; }
    public T Resultado { get; set; }
    public ErroSistema? Erro { get; set; }

    public static ResultadoOperacao<T> Sucesso(T resultado) =>
        new() { Status = StatusOperacao.SUCESSO, Resultado = resultado };

    /// <summary>
    /// ErroValidacao also goes through here, so every failure carries Status ERRO.
    /// </summary>
    public static ResultadoOperacao<T> Falha(ErroSistema erro) =>
        new() { Status = StatusOperacao.ERRO, Resultado = default, Erro = erro };

    /// <summary>Falha de validação: código E000A, com a mensagem no lugar de %mensagem.</summary>
    public static ResultadoOperacao<T> ErroValidacao(string mensagem) =>
        Falha(new ErroSistema
        {
            CodigoErro = "E000A",
            Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string> { { "%mensagem", mensagem } })
        });
}
