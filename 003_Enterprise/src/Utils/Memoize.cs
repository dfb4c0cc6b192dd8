/*
 * Caches a function's results for each combination of arguments in a ConcurrentDictionary keyed by
 * a value tuple, and hands back a delegate with the same signature. Entries are never removed, and
 * every delegate from one instance shares its cache.
 */
using System.Collections.Concurrent;

namespace Enterprise.Utils;

/// <summary>Guarda o resultado da função por combinação de argumentos; _() devolve a função memorizada.</summary>
public class Memoize<T1, T2, TResult>
{
    private readonly ConcurrentDictionary<(T1, T2), TResult> _cache = new();
    private readonly Func<T1, T2, TResult> _funcao;

    public Memoize(Func<T1, T2, TResult> funcao) => _funcao = funcao;

    /// <summary>
    /// When concurrent calls arrive with a new key, GetOrAdd may run the function more than once,
    /// but every caller gets the single stored value.
    /// </summary>
    public Func<T1, T2, TResult> _() => (a, b) => _cache.GetOrAdd((a, b), k => _funcao(k.Item1, k.Item2));
}

public class Memoize<T1, T2, T3, TResult>
{
    private readonly ConcurrentDictionary<(T1, T2, T3), TResult> _cache = new();
    private readonly Func<T1, T2, T3, TResult> _funcao;

    public Memoize(Func<T1, T2, T3, TResult> funcao) => _funcao = funcao;

    public Func<T1, T2, T3, TResult> _() => (a, b, c) => _cache.GetOrAdd((a, b, c), k => _funcao(k.Item1, k.Item2, k.Item3));
}

public class Memoize<T1, T2, T3, T4, TResult>
{
    private readonly ConcurrentDictionary<(T1, T2, T3, T4), TResult> _cache = new();
    private readonly Func<T1, T2, T3, T4, TResult> _funcao;

    public Memoize(Func<T1, T2, T3, T4, TResult> funcao) => _funcao = funcao;

    public Func<T1, T2, T3, T4, TResult> _() => (a, b, c, d) => _cache.GetOrAdd((a, b, c, d), k => _funcao(k.Item1, k.Item2, k.Item3, k.Item4));
}

public class MemoizeOneArgument<TIn, TOut>
{
    /// <summary>
    /// A one-element ValueTuple wraps the key because a ConcurrentDictionary key cannot be null,
    /// while a tuple holding null can be a key.
    /// </summary>
    private readonly ConcurrentDictionary<ValueTuple<TIn>, TOut> _cache = new();
    private readonly Func<TIn, TOut> _funcao;

    public MemoizeOneArgument(Func<TIn, TOut> funcao) => _funcao = funcao;

    public Func<TIn, TOut> Memoize() => a => _cache.GetOrAdd(ValueTuple.Create(a), k => _funcao(k.Item1));
}

public class MemoizeNoArguments<T>
{
    private readonly Lazy<T> _valor;

    /// <summary>
    /// Lazy's default thread-safe mode runs the function at most once; if it throws, the same
    /// exception is rethrown on every later call.
    /// </summary>
    public MemoizeNoArguments(Func<T> funcao) => _valor = new Lazy<T>(funcao);

    public Func<T> Memoize() => () => _valor.Value;
}
