using Enterprise.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Enterprise.UseCases;

/// <summary>
/// Next Oid of entity T: the highest Oid stored in the table of T's root type (for ItemExterno,
/// ITEM, which every kind of item shares) plus one, never below 8 (Oids up to 7 are reserved).
/// Reads on the context's connection, inside its open transaction.
/// </summary>
public class GerarOid
{
    public int Executar<T>(EnterpriseDBContext dbContext)
    {
        var entidade = (dbContext.Model.FindEntityType(typeof(T))
            ?? throw new InvalidOperationException($"Entidade {typeof(T).Name} não mapeada.")).GetRootType();
        var tabela = StoreObjectIdentifier.Table(entidade.GetTableName()!, entidade.GetSchema());
        var coluna = entidade.FindPrimaryKey()!.Properties[0].GetColumnName(tabela);
        var nomeTabela = tabela.Schema == null ? tabela.Name : $"{tabela.Schema}.{tabela.Name}";

        dbContext.Database.OpenConnection();
        try
        {
            using var comando = dbContext.Database.GetDbConnection().CreateCommand();
            comando.Transaction = dbContext.Database.CurrentTransaction?.GetDbTransaction();
            comando.CommandText = $"SELECT COALESCE(MAX({coluna}), 7) + 1 FROM {nomeTabela}";
            return Convert.ToInt32(comando.ExecuteScalar());
        }
        finally
        {
            dbContext.Database.CloseConnection();
        }
    }
}
