using System.Globalization;

namespace Enterprise.DB;

/// <summary>A named value for a query run by ExecutarSQL.DictAsObject.</summary>
public class ParametroSQL
{
    public string Nome { get; set; }
    public object Valor { get; set; }
}

/// <summary>
/// Short reads on the context's connection. Table and column names come from the calling code;
/// every value goes as a parameter.
/// </summary>
public static partial class ExecutarSQL
{
    /// <summary>
    /// <c>SELECT coluna FROM tabela WHERE colunaChave = @valor</c>: the first row's value, or
    /// default(T) when there is none (an empty text for string).
    /// </summary>
    public static T ObterColuna<T>(string coluna, string tabela, string colunaChave, object valor, EnterpriseDBContext db)
    {
        var linha = _Ler(coluna, tabela, colunaChave, valor, db, null).FirstOrDefault();
        var lido = linha?.Values.First();
        if (lido == null && typeof(T) == typeof(string))
            return (T)(object)"";
        return ComandoSql.Converter<T>(lido);
    }

    /// <summary>The column's value in every row that matches; <paramref name="filtroAdicional"/> is more SQL for the WHERE (AND ...).</summary>
    public static List<T> ObterColunaList<T>(string coluna, string tabela, string colunaChave, object valor, EnterpriseDBContext db, string filtroAdicional = null)
        => _Ler(coluna, tabela, colunaChave, valor, db, filtroAdicional).Select(l => ComandoSql.Converter<T>(l.Values.First())).ToList();

    /// <summary>
    /// The columns (comma-separated) of the first matching row as <c>dynamic</c>, read by the
    /// names asked for (<c>.NOME</c>); with no row, each of them reads as null.
    /// </summary>
    public static dynamic ObterColunas(string colunas, string tabela, string colunaChave, object valor, EnterpriseDBContext db)
    {
        var linha = _Ler(colunas, tabela, colunaChave, valor, db, null).FirstOrDefault()
                    ?? colunas.Split(',').ToDictionary(c => c.Trim(), c => (object)null, StringComparer.OrdinalIgnoreCase);
        return new LinhaDinamica(linha);
    }

    /// <summary>The item's name (ITEM.NOME), or an empty text.</summary>
    public static string ObterNome(int oid, EnterpriseDBContext db) => ObterColuna<string>("NOME", "ITEM", "OID", oid, db);

    /// <summary>The rows as text by column name (any case); a NULL is an empty text.</summary>
    public static List<Dictionary<string, string>> Dict(string sql, EnterpriseDBContext db)
        => ComandoSql.Ler(db, sql, null)
            .Select(l => l.ToDictionary(c => c.Key, c => Convert.ToString(c.Value, CultureInfo.CurrentCulture) ?? "", StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>The rows by column name (any case); a NULL is null.</summary>
    public static IEnumerable<Dictionary<string, object>> DictAsObject(string sql, EnterpriseDBContext db, List<ParametroSQL>? parametros = null)
        => ComandoSql.Ler(db, sql, parametros?.Select(p => new KeyValuePair<string, object>(p.Nome, p.Valor)));

    public static IEnumerable<dynamic> ReadAsDynamic(string sql, EnterpriseDBContext db)
        => ComandoSql.Ler(db, sql, null).Select(l => (dynamic)new LinhaDinamica(l)).ToList();

    /// <summary>True when the table has a row whose column equals the value (never for null).</summary>
    public static bool VerificarExisteRegistro(string tabela, string coluna, int? valor, EnterpriseDBContext db)
        => _Ler(coluna, tabela, coluna, valor, db, null).Count > 0;

    private static List<Dictionary<string, object>> _Ler(string colunas, string tabela, string colunaChave, object valor, EnterpriseDBContext db, string filtroAdicional)
    {
        var sql = $"SELECT {colunas} FROM {tabela} WHERE {colunaChave} = @valor";
        if (!string.IsNullOrWhiteSpace(filtroAdicional))
            sql += " AND " + filtroAdicional;
        return ComandoSql.Ler(db, sql, new Dictionary<string, object> { ["@valor"] = valor });
    }
}
