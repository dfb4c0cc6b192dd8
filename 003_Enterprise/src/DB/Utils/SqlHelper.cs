namespace Enterprise.DB.Utils;

public static class SqlHelper
{
    /// <summary>
    /// Wraps a query that ends with its ORDER BY so that only page <paramref name="pagina"/> (from 1)
    /// of <paramref name="tamanhoPagina"/> rows comes back. The page is the CTE <c>DadosPaginados</c>:
    /// the query's columns plus <c>_Linha</c> (position in the order), <c>_TotalRegistros</c> and
    /// <c>_TotalPaginas</c> (a float). <paramref name="detalhes"/>, when given, is the final SELECT
    /// over DadosPaginados; otherwise the page is listed in order. Runs on SQL Server and PostgreSQL.
    /// </summary>
    public static string MontarQueryPaginada(string sql, int pagina, int tamanhoPagina, SqlQueryBuilder? detalhes)
    {
        int posicaoOrdem = sql.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
        var consulta = sql.Substring(0, posicaoOrdem);
        var ordem = sql.Substring(posicaoOrdem + "ORDER BY".Length);
        // Page numbers are ints, written into the text as numbers.
        int primeira = (pagina - 1) * tamanhoPagina + 1, ultima = pagina * tamanhoPagina;

        return $"""
            WITH DadosNumerados AS (
                SELECT X.*, ROW_NUMBER() OVER (ORDER BY {ordem}) AS _Linha,
                       COUNT(*) OVER () AS _TotalRegistros,
                       CEILING(COUNT(*) OVER () / CAST({tamanhoPagina} AS FLOAT)) AS _TotalPaginas
                FROM ({consulta}) X
            ), DadosPaginados AS (
                SELECT * FROM DadosNumerados WHERE _Linha BETWEEN {primeira} AND {ultima}
            )
            {(detalhes != null ? detalhes.Texto : "SELECT * FROM DadosPaginados ORDER BY _Linha")}
            """;
    }

    /// <summary>
    /// <c>coluna IN ('a', 'b')</c> with the values as SQL text literals (quotes doubled); an empty
    /// list gives a condition that is never true.
    /// </summary>
    public static string ToSqlWhereIn(string coluna, IEnumerable<string> valores)
    {
        var lista = valores?.Select(v => "'" + v.Replace("'", "''") + "'").ToList() ?? new List<string>();
        return lista.Count == 0 ? "1 = 0" : $"{coluna} IN ({string.Join(", ", lista)})";
    }
}
