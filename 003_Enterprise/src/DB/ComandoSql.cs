using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Enterprise.DB;

/// <summary>
/// Runs SQL text on the context's own connection (and its open transaction, if any), with the
/// values as parameters. Shared by SqlTextBuilder and ExecutarSQL. Rows are read whole and the
/// connection is given back before the caller sees them, so a caller may run another query while
/// it walks the rows (PostgreSQL allows one open reader per connection).
/// </summary>
internal static class ComandoSql
{
    public static List<Dictionary<string, object>> Ler(EnterpriseDBContext db, string sql, IEnumerable<KeyValuePair<string, object>> parametros, int? tempoLimite = null)
    {
        return _Executar(db, sql, parametros, tempoLimite, comando =>
        {
            var linhas = new List<Dictionary<string, object>>();
            using var leitor = comando.ExecuteReader();
            while (leitor.Read())
            {
                var linha = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < leitor.FieldCount; i++)
                    linha[leitor.GetName(i)] = leitor.IsDBNull(i) ? null : leitor.GetValue(i);
                linhas.Add(linha);
            }
            return linhas;
        });
    }

    public static int ExecutarSemRetorno(EnterpriseDBContext db, string sql, IEnumerable<KeyValuePair<string, object>> parametros)
        => _Executar(db, sql, parametros, null, comando => comando.ExecuteNonQuery());

    /// <summary>
    /// An open reader; the connection, when opened here, closes with the reader.
    /// </summary>
    public static DbDataReader AbrirLeitor(EnterpriseDBContext db, string sql, IEnumerable<KeyValuePair<string, object>> parametros)
    {
        var conexao = db.Database.GetDbConnection();
        bool abriu = conexao.State != ConnectionState.Open;
        if (abriu)
            conexao.Open();
        try
        {
            var comando = _CriarComando(db, conexao, sql, parametros);
            return comando.ExecuteReader(abriu ? CommandBehavior.CloseConnection : CommandBehavior.Default);
        }
        catch
        {
            if (abriu)
                conexao.Close();
            throw;
        }
    }

    private static T _Executar<T>(EnterpriseDBContext db, string sql, IEnumerable<KeyValuePair<string, object>> parametros, int? tempoLimite, Func<DbCommand, T> acao)
    {
        var conexao = db.Database.GetDbConnection();
        bool abriu = conexao.State != ConnectionState.Open;
        if (abriu)
            conexao.Open();
        try
        {
            using var comando = _CriarComando(db, conexao, sql, parametros);
            if (tempoLimite.HasValue)
                comando.CommandTimeout = tempoLimite.Value;
            return acao(comando);
        }
        finally
        {
            if (abriu)
                conexao.Close();
        }
    }

    private static DbCommand _CriarComando(EnterpriseDBContext db, DbConnection conexao, string sql, IEnumerable<KeyValuePair<string, object>> parametros)
    {
        var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        comando.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        foreach (var (nome, valor) in parametros ?? [])
        {
            var parametro = comando.CreateParameter();
            parametro.ParameterName = nome;
            parametro.Value = valor switch
            {
                null => DBNull.Value,
                Enum e => Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType())),
                _ => valor
            };
            comando.Parameters.Add(parametro);
        }
        return comando;
    }

    /// <summary>
    /// Converts a value read from the database to T: null gives default(T); numbers of another
    /// width (PostgreSQL counts are bigint), enums and nullable types are converted.
    /// </summary>
    public static T Converter<T>(object valor) => (T)Converter(valor, typeof(T));

    public static object Converter(object valor, Type tipo)
    {
        var tipoBase = Nullable.GetUnderlyingType(tipo) ?? tipo;
        if (valor == null || valor is DBNull)
            return tipo.IsValueType && Nullable.GetUnderlyingType(tipo) == null ? Activator.CreateInstance(tipo) : null;
        if (tipoBase.IsInstanceOfType(valor))
            return valor;
        if (tipoBase == typeof(string))
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        if (tipoBase.IsEnum)
            return Enum.ToObject(tipoBase, Convert.ChangeType(valor, Enum.GetUnderlyingType(tipoBase), CultureInfo.InvariantCulture));
        return Convert.ChangeType(valor, tipoBase, CultureInfo.InvariantCulture);
    }

    /// <summary>Maps each row to a new T, column to property by name, case ignored.</summary>
    public static List<T> Mapear<T>(List<Dictionary<string, object>> linhas)
    {
        var propriedades = typeof(T).GetProperties().Where(p => p.CanWrite).ToList();
        return linhas.Select(linha =>
        {
            var objeto = Activator.CreateInstance<T>();
            foreach (var propriedade in propriedades)
                if (linha.TryGetValue(propriedade.Name, out var valor))
                    propriedade.SetValue(objeto, Converter(valor, propriedade.PropertyType));
            return objeto;
        }).ToList();
    }
}

/// <summary>
/// A row read as <c>dynamic</c>: <c>linha.OID</c> finds the column whatever its case (PostgreSQL
/// gives lower-case names); a column the row lacks, or a NULL, reads as null.
/// </summary>
public class LinhaDinamica : DynamicObject
{
    private readonly IDictionary<string, object> _colunas;

    public LinhaDinamica(IDictionary<string, object> colunas) => _colunas = colunas;

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        _colunas.TryGetValue(binder.Name, out result);
        return true;
    }

    public override IEnumerable<string> GetDynamicMemberNames() => _colunas.Keys;
}

/// <summary>
/// The rows of a query, walked like a data reader: <c>Read()</c>, then <c>GetString(coluna)</c> /
/// <c>GetValue&lt;T&gt;(coluna)</c>, which give null / default(T) for a NULL.
/// </summary>
public class LeitorDados : IDisposable
{
    private readonly List<Dictionary<string, object>> _linhas;
    private int _atual = -1;

    public LeitorDados(List<Dictionary<string, object>> linhas) => _linhas = linhas;

    public bool Read() => ++_atual < _linhas.Count;

    public string GetString(string coluna) => ComandoSql.Converter<string>(_linhas[_atual][coluna]);

    public T GetValue<T>(string coluna) => ComandoSql.Converter<T>(_linhas[_atual][coluna]);

    public void Dispose() { }
}
