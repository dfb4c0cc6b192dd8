using System.Collections;
using System.Globalization;
using Enterprise.DB;

namespace Enterprise.Datasets.Lib;

/// <summary>
/// Um filtro do relatório: o valor recebido e o predicado SQL que ele dá para uma coluna.
/// Os literais são escritos pelo filtro: texto entre aspas (aspas dobradas), data como
/// 'yyyyMMdd' (lida igual no SQL Server e no PostgreSQL), números na cultura invariante.
/// </summary>
public abstract class FiltroValor<T>
{
    protected FiltroValor(T valor)
    {
        Valor = valor;
    }

    public T Valor { get; }

    /// <summary>Null, texto em branco, lista vazia e data padrão não contam como informados.</summary>
    public bool FiltroPreenchido() => Valor switch
    {
        null => false,
        string texto => !string.IsNullOrWhiteSpace(texto),
        Array lista => lista.Length > 0,
        DateTime data => data != default,
        _ => true
    };

    /// <summary>O predicado completo para a coluna. Um filtro não informado não restringe: "1 = 1".</summary>
    public string ToSqlWhere(string coluna) => FiltroPreenchido() ? MontarSqlWhere(coluna) : "1 = 1";

    protected abstract string MontarSqlWhere(string coluna);

    protected static string Literal(object? valor) => valor switch
    {
        null => "NULL",
        string texto => "'" + texto.Replace("'", "''") + "'",
        DateTime data => "'" + data.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "'",
        bool logico => logico ? "1" : "0",
        IFormattable numero => numero.ToString(null, CultureInfo.InvariantCulture),
        _ => "'" + valor.ToString()!.Replace("'", "''") + "'"
    };
}

public class FiltroIgual<T> : FiltroValor<T>
{
    public FiltroIgual(T valor) : base(valor) { }

    protected override string MontarSqlWhere(string coluna) => $"{coluna} = {Literal(Valor)}";
}

/// <summary>Valor é uma lista (string[], int[]): "coluna IN (...)".</summary>
public class FiltroIn<T> : FiltroValor<T>
{
    public FiltroIn(T valor, EnterpriseDBContext? dbContext = null) : base(valor) { }

    protected override string MontarSqlWhere(string coluna) =>
        $"{coluna} IN ({string.Join(", ", ((IEnumerable)Valor!).Cast<object?>().Select(Literal))})";
}

/// <summary>Para datas, o dia inteiro entra: "coluna >= 'dia'".</summary>
public class FiltroMaiorOuIgual<T> : FiltroValor<T>
{
    public FiltroMaiorOuIgual(T valor) : base(valor) { }

    protected override string MontarSqlWhere(string coluna) => $"{coluna} >= {Literal(Valor)}";
}

/// <summary>
/// Para datas, o dia inteiro entra, também quando a coluna guarda hora: "coluna &lt; 'dia seguinte'".
/// </summary>
public class FiltroMenorOuIgual<T> : FiltroValor<T>
{
    public FiltroMenorOuIgual(T valor) : base(valor) { }

    protected override string MontarSqlWhere(string coluna) => Valor is DateTime data
        ? $"{coluna} < {Literal(data.Date.AddDays(1))}"
        : $"{coluna} <= {Literal(Valor)}";
}
