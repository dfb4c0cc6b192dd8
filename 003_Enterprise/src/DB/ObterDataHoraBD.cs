namespace Enterprise.DB;

public interface IObterDataHoraBD
{
    DateTime Executar(EnterpriseDBContext dbContext);
}

/// <summary>
/// The database server's clock (CURRENT_TIMESTAMP, which SQL Server and PostgreSQL both know),
/// as local time without a kind, the way the datetime / timestamp columns store it.
/// </summary>
public class ObterDataHoraBD : IObterDataHoraBD
{
    public DateTime Executar(EnterpriseDBContext dbContext)
    {
        var valor = ComandoSql.Ler(dbContext, "SELECT CURRENT_TIMESTAMP", null)[0].Values.First();
        var dataHora = valor switch
        {
            DateTimeOffset comFuso => comFuso.LocalDateTime,
            DateTime { Kind: DateTimeKind.Utc } utc => utc.ToLocalTime(),
            _ => (DateTime)valor
        };
        return DateTime.SpecifyKind(dataHora, DateTimeKind.Unspecified);
    }
}
