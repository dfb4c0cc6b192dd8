namespace Enterprise.Utils;

public static class Funcoes
{
    /// <summary>Aplica a função ao valor: valor.Pipe(f) é f(valor).</summary>
    public static TOut Pipe<TIn, TOut>(this TIn valor, Func<TIn, TOut> funcao) => funcao(valor);

    /// <summary>True quando a data foi informada (não é nula nem DateTime.MinValue).</summary>
    public static bool PossuiValor(this DateTime? data) => data.HasValue && data.Value.PossuiValor();

    public static bool PossuiValor(this DateTime data) => data != DateTime.MinValue;
}
