using System.Text;

namespace Enterprise.DB.Utils;

/// <summary>
/// A SELECT built in four parts (select list, FROM, WHERE, ORDER BY), each fragment added as
/// written; the conditions add their filter only when the value is informed, with the value as a
/// parameter. Fragments are kept apart by a space, or a new line when <c>quebrarLinha</c>.
/// </summary>
public class SqlQueryBuilder
{
    private readonly StringBuilder _select = new();
    private readonly StringBuilder _from = new();
    private readonly StringBuilder _where = new();
    private readonly StringBuilder _orderBy = new();

    public Dictionary<string, object> ParametrosSql { get; } = new();

    public string Texto => string.Join(Environment.NewLine,
        new[] { _select, _from, _where, _orderBy }.Select(p => p.ToString()).Where(p => p.Length > 0));

    public SqlQueryBuilder AddSelect(string sql, bool quebrarLinha = true) => _Add(_select, sql, quebrarLinha);
    public SqlQueryBuilder AddFrom(string sql, bool quebrarLinha = true) => _Add(_from, sql, quebrarLinha);
    public SqlQueryBuilder AddWhere(string sql, bool quebrarLinha = true) => _Add(_where, sql, quebrarLinha);
    public SqlQueryBuilder AddOrderBy(string sql, bool quebrarLinha = true) => _Add(_orderBy, sql, quebrarLinha);

    /// <summary><c>AND coluna = @p</c> when the text is not blank.</summary>
    public SqlQueryBuilder AddWhereCondicao(string coluna, string valor, bool quebrarLinha = true)
        => _AddCondicao(coluna, valor, quebrarLinha);

    /// <summary><c>AND coluna = @p</c> when the id is informed (above zero).</summary>
    public SqlQueryBuilder AddWhereCondicaoID(string coluna, int valor, bool quebrarLinha = true)
        => valor > 0 ? _AddCondicao(coluna, valor, quebrarLinha) : this;

    /// <summary><c>AND coluna IN (@p1, @p2, ...)</c> when the list has values.</summary>
    public SqlQueryBuilder AddWhereCondicaoIn<T>(string coluna, IEnumerable<T> valores, bool quebrarLinha = true)
        => _AddCondicao(coluna, valores, quebrarLinha);

    /// <summary><c>AND coluna &gt;= @inicio</c> / <c>AND coluna &lt;= @fim</c> for the dates informed.</summary>
    public SqlQueryBuilder AddWhereCondicaoPeriodo(string coluna, DateTime? inicio, DateTime? fim, bool quebrarLinha = true)
    {
        if (inicio.HasValue)
            _AddCondicao(coluna, inicio.Value, quebrarLinha, ">=");
        if (fim.HasValue)
            _AddCondicao(coluna, fim.Value, quebrarLinha, "<=");
        return this;
    }

    private SqlQueryBuilder _AddCondicao(string coluna, object valor, bool quebrarLinha, string operador = "=")
    {
        var condicao = SqlTextBuilder.MontarCondicao(coluna, valor, operador, ParametrosSql);
        return condicao == null ? this : AddWhere("AND " + condicao, quebrarLinha);
    }

    private SqlQueryBuilder _Add(StringBuilder parte, string sql, bool quebrarLinha)
    {
        if (parte.Length > 0)
            parte.Append(quebrarLinha ? Environment.NewLine : " ");
        parte.Append(sql);
        return this;
    }
}
