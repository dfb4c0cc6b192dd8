using System.Data;
using System.Text.RegularExpressions;
using Enterprise.Utils;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace Enterprise.DB;

/// <summary>
/// SQL run straight on a SQL Server database by name (MuDbTools), outside the EF context. The
/// server comes from the settings DB_HOST, DB_USER, DB_PASSWORD and DB_INSTANCE (environment,
/// else the CONFIG_ENV file), port 1433.
/// </summary>
public static partial class ExecutarSQL
{
    /// <summary>Runs a script; lines holding only GO separate its batches.</summary>
    public static void ParaBancoCTI(string nomeBanco, string sql)
    {
        using var conexao = _AbrirConexaoCTI(nomeBanco);
        foreach (var lote in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(lote))
                continue;

            using var comando = new SqlCommand(lote, conexao) { CommandTimeout = 0 };
            comando.ExecuteNonQuery();
        }
    }

    /// <summary>Runs a query and writes its rows (a JSON array of objects) to a temporary file; returns the file's path.</summary>
    public static string ParaBancoCTIRetornarJson(string nomeBanco, string sql)
    {
        var linhas = new List<Dictionary<string, object>>();
        using (var leitor = ParaBancoCTIRetornarDataReader(nomeBanco, sql))
        {
            while (leitor.Read())
            {
                var linha = new Dictionary<string, object>();
                for (var i = 0; i < leitor.FieldCount; i++)
                    linha[leitor.GetName(i)] = leitor.IsDBNull(i) ? null : leitor.GetValue(i);
                linhas.Add(linha);
            }
        }

        var arquivo = Path.GetTempFileName();
        File.WriteAllText(arquivo, JsonConvert.SerializeObject(linhas));
        return arquivo;
    }

    /// <summary>Runs a query; the connection closes with the reader.</summary>
    public static SqlDataReader ParaBancoCTIRetornarDataReader(string nomeBanco, string sql)
    {
        var conexao = _AbrirConexaoCTI(nomeBanco);
        try
        {
            using var comando = new SqlCommand(sql, conexao) { CommandTimeout = 0 };
            return comando.ExecuteReader(CommandBehavior.CloseConnection);
        }
        catch
        {
            conexao.Dispose();
            throw;
        }
    }

    private static SqlConnection _AbrirConexaoCTI(string nomeBanco)
    {
        string Ler(string nome) => Env._(nome) ?? ConfigEnv.LerVariavelDoConfigEnv(nome);

        var conexao = new SqlConnection(ObterStringConexao.Obter(Ler("DB_HOST"), Ler("DB_USER"), Ler("DB_PASSWORD"), "1433", nomeBanco, Ler("DB_INSTANCE")));
        conexao.Open();
        return conexao;
    }
}
