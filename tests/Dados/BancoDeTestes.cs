using Enterprise.DB;

namespace Enterprise.Tests.Dados;

/// <summary>
/// Database for the tests of every area: a context on the database the settings name
/// (BANCO_DADOS_PROVEDOR, BANCO_DADOS_CONEXAO; scripts/test sets them on an empty PostgreSQL
/// database). The schema is created once per test run.
/// </summary>
public static class BancoDeTestes
{
    public static EnterpriseDBContext NovoContexto()
    {
        var dbContext = new EnterpriseDBContext();
        EnterpriseDBContext.CriarEsquemaPostgreSQL(dbContext);
        return dbContext;
    }
}
