using System.Collections;
using System.Data.Common;
using System.Threading;
using Enterprise.DB.Utils;

namespace Enterprise.DB;

/// <summary>
/// Builds SQL text line by line, with its values as parameters (<c>@nome</c>), and runs it on the
/// context's connection. Each fragment is a line of its own, so words of two fragments never run
/// together and a <c>--</c> comment ends with its fragment.
/// </summary>
public class SqlTextBuilder
{
    private static int _sequencia;
    private readonly List<string> _linhas = new();

    public Dictionary<string, object> ParametrosSql { get; } = new();

    public string Texto => string.Join(Environment.NewLine, _linhas);

    public SqlTextBuilder Adicionar(string sql)
    {
        _linhas.Add(sql);
        return this;
    }

    /// <summary>Binds (or binds again) a parameter named in the text.</summary>
    public SqlTextBuilder AdicionarParametro(string nome, object valor)
    {
        ParametrosSql[nome] = valor;
        return this;
    }

    /// <summary>
    /// Adds <c>AND coluna operador @p</c> only when the value is informed (text not blank, number
    /// not zero, date set, list not empty). A list becomes <c>IN (...)</c> (<c>NOT IN</c> for
    /// <c>&lt;&gt;</c>); a LIKE value matches anywhere in the column.
    /// </summary>
    public SqlTextBuilder AdicionarAndCondicao(string coluna, object? valor, string operador)
    {
        var condicao = MontarCondicao(coluna, valor, operador, ParametrosSql);
        return condicao == null ? this : Adicionar("AND " + condicao);
    }

    /// <summary>Adds <c>AND coluna = @p</c> when the OID is informed (above zero).</summary>
    public SqlTextBuilder AdicionarAndCondicaoOID(string coluna, int oid)
        => oid > 0 ? AdicionarAndCondicao(coluna, oid, "=") : this;

    /// <summary>
    /// Adds <c>AND coluna &gt;= @inicio</c> and/or <c>AND coluna &lt; @fim</c> for the dates that
    /// are informed. With <paramref name="apenasData"/> the hours are ignored: the period runs from
    /// the start of the first day to the end of the last.
    /// </summary>
    public SqlTextBuilder AdicionarAndCondicaoPeriodo(string coluna, DateTime? inicio, DateTime? fim, bool apenasData = true)
    {
        if (inicio.HasValue)
            AdicionarAndCondicao(coluna, apenasData ? inicio.Value.Date : inicio.Value, ">=");
        if (fim.HasValue)
            AdicionarAndCondicao(coluna, apenasData ? fim.Value.Date.AddDays(1) : fim.Value, apenasData ? "<" : "<=");
        return this;
    }

    /// <summary>Adds <c>coluna operador @p</c> (no AND) with the value as a parameter.</summary>
    public SqlTextBuilder ConcatenarCondicao(string coluna, string valor, string operador)
    {
        var nome = NovoParametro();
        ParametrosSql[nome] = valor;
        return Adicionar($"{coluna} {operador} {nome}");
    }

    /// <summary>Clears the text; the parameters too when asked.</summary>
    public void Limpar(bool limparParametros)
    {
        _linhas.Clear();
        if (limparParametros)
            ParametrosSql.Clear();
    }

    public void ImportarParametros(SqlTextBuilder origem)
    {
        foreach (var (nome, valor) in origem.ParametrosSql)
            ParametrosSql[nome] = valor;
    }

    /// <summary>Adds the queries one after the other, joined by UNION ALL (or UNION), with their parameters.</summary>
    public void Importar(List<SqlQueryBuilder> consultas, bool unionAll)
    {
        for (int i = 0; i < consultas.Count; i++)
        {
            if (i > 0)
                Adicionar(unionAll ? "UNION ALL" : "UNION");
            Adicionar(consultas[i].Texto);
            foreach (var (nome, valor) in consultas[i].ParametrosSql)
                ParametrosSql[nome] = valor;
        }
    }

    /// <summary>Runs the text as a command (UPDATE, INSERT, ...); returns the rows affected.</summary>
    public int Executar(EnterpriseDBContext db) => ComandoSql.ExecutarSemRetorno(db, Texto, ParametrosSql);

    /// <summary>
    /// The rows as T, column to property by name (case ignored). <paramref name="registrarSql"/>
    /// writes the text to the trace; <paramref name="semTempoLimite"/> lets the query run with no
    /// time limit.
    /// </summary>
    public List<T> BuscarDados<T>(EnterpriseDBContext db, bool registrarSql = false, bool semTempoLimite = false)
        => ComandoSql.Mapear<T>(_Ler(db, registrarSql, semTempoLimite));

    /// <summary>
    /// One page of the rows (pages count from 1) and the totals. The text must end with its ORDER
    /// BY, which keeps pages from overlapping.
    /// </summary>
    public PagedResult<T> BuscarDadosPaginados<T>(int pagina, int tamanhoPagina, EnterpriseDBContext db, bool registrarSql = false)
    {
        var texto = Texto;
        int ordem = texto.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
        var semOrdem = ordem >= 0 ? texto.Substring(0, ordem) : texto;

        var total = ComandoSql.Converter<int>(ComandoSql.Ler(db, $"SELECT COUNT(*) FROM ({semOrdem}) TOTAL_", ParametrosSql)[0].Values.First());

        var parametros = new Dictionary<string, object>(ParametrosSql)
        {
            ["@PularLinhas_"] = (pagina - 1) * tamanhoPagina,
            ["@TamanhoPagina_"] = tamanhoPagina
        };
        var sqlPagina = texto + Environment.NewLine + "OFFSET @PularLinhas_ ROWS FETCH NEXT @TamanhoPagina_ ROWS ONLY";
        if (registrarSql)
            System.Diagnostics.Trace.WriteLine(sqlPagina);

        return new PagedResult<T>
        {
            ActualPage = pagina,
            PageSize = tamanhoPagina,
            RowsCount = total,
            PageCount = (int)Math.Ceiling(total / (double)tamanhoPagina),
            Entities = ComandoSql.Mapear<T>(ComandoSql.Ler(db, sqlPagina, parametros))
        };
    }

    /// <summary>The rows as <c>dynamic</c> objects (<c>linha.COLUNA</c>, any case).</summary>
    public List<dynamic> BuscarDadosDinamicos(EnterpriseDBContext db, bool registrarSql = false, bool semTempoLimite = false)
        => _Ler(db, registrarSql, semTempoLimite).Select(l => (dynamic)new LinhaDinamica(l)).ToList();

    /// <summary>An open data reader over the query; dispose it to give the connection back.</summary>
    public DbDataReader BuscarDadosDataReader(EnterpriseDBContext db, bool registrarSql = false)
    {
        if (registrarSql)
            System.Diagnostics.Trace.WriteLine(Texto);
        return ComandoSql.AbrirLeitor(db, Texto, ParametrosSql);
    }

    /// <summary>The rows, read whole, walked with <c>Read()</c> / <c>GetString</c> / <c>GetValue&lt;T&gt;</c>.</summary>
    public LeitorDados BuscarDadosDataReaderMU(EnterpriseDBContext db, bool registrarSql = false)
        => new(_Ler(db, registrarSql, false));

    private List<Dictionary<string, object>> _Ler(EnterpriseDBContext db, bool registrarSql, bool semTempoLimite)
    {
        if (registrarSql)
            System.Diagnostics.Trace.WriteLine(Texto);
        return ComandoSql.Ler(db, Texto, ParametrosSql, semTempoLimite ? 0 : null);
    }

    /// <summary>A parameter name no other builder of this process uses, so that merged texts keep theirs apart.</summary>
    internal static string NovoParametro() => "@p" + Interlocked.Increment(ref _sequencia);

    /// <summary>
    /// <c>coluna operador @p</c> with the value added to <paramref name="parametros"/>, or null when
    /// the value is not informed.
    /// </summary>
    internal static string? MontarCondicao(string coluna, object? valor, string operador, IDictionary<string, object> parametros)
    {
        switch (valor)
        {
            case null:
            case string s when string.IsNullOrWhiteSpace(s):
            case DateTime d when d == default:
                return null;
            case string s:
                var nome = NovoParametro();
                parametros[nome] = operador.Trim().Equals("LIKE", StringComparison.OrdinalIgnoreCase) ? $"%{s}%" : s;
                return $"{coluna} {operador} {nome}";
            case IEnumerable lista:
                var nomes = new List<string>();
                foreach (var item in lista)
                {
                    var nomeItem = NovoParametro();
                    parametros[nomeItem] = item;
                    nomes.Add(nomeItem);
                }
                if (nomes.Count == 0)
                    return null;
                var negar = operador.Trim() is "<>" or "!=" || operador.Trim().StartsWith("NOT", StringComparison.OrdinalIgnoreCase);
                return $"{coluna} {(negar ? "NOT IN" : "IN")} ({string.Join(", ", nomes)})";
            case IConvertible numero when numero is not DateTime && numero is not bool && Convert.ToDecimal(numero) == 0:
                return null;
            default:
                var nomeValor = NovoParametro();
                parametros[nomeValor] = valor;
                return $"{coluna} {operador} {nomeValor}";
        }
    }
}
