using Microsoft.Data.SqlClient;

namespace Enterprise.DB;

/// <summary>Connection string of a SQL Server database: host, port, or host\instance when an instance is named.</summary>
public static class ObterStringConexao
{
    public static string Obter(string host, string usuario, string senha, string porta, string banco, string instancia)
    {
        var construtor = new SqlConnectionStringBuilder
        {
            DataSource = string.IsNullOrWhiteSpace(instancia) ? $"{host},{porta}" : $@"{host}\{instancia}",
            InitialCatalog = banco,
            UserID = usuario,
            Password = senha,
            TrustServerCertificate = true
        };
        return construtor.ConnectionString;
    }
}
