using Enterprise.Models;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.DB;

/// <summary>
/// The program's EF Core context. SQL Server by default; PostgreSQL when the setting
/// BANCO_DADOS_PROVEDOR is "PostgreSQL". The connection string is BANCO_DADOS_CONEXAO (environment).
/// The DbSets of the entities without a configuration are in EnterpriseDBContext.Entidades.cs.
/// </summary>
public partial class EnterpriseDBContext : DbContext
{
    /// <summary>OIDs up to this value are the default rows: "not informed".</summary>
    public const int PADRAO_ENTIDADE = 7;

    // Forma de pagar / parcelas (PrepararParcelasFormaDePagar).
    public const int OID_FORMA_PAGAR_GERAR_EM_PEDIDO_PCA = 151;
    public const int OID_DATABASE_ALOCA = 141;
    public const int OID_DESLOCAMENTO_PROXIMO_DIA_UTIL = 101;
    public const int OID_DESLOCAMENTO_INICIO_30_DIAS = 102;
    public const int OID_DESLOCAMENTO_FIM_MES = 103;
    public const int OID_DESLOCAMENTO_FIM_PERIODO = 104;
    public const int OID_DIAS_CORRIDOS = 111;
    public const int OID_DIAS_UTEIS = 112;
    public const int OID_DIAS_FIXO = 113;
    public const int OID_FIM_DE_SEMANA_PROXIMO = 121;
    public const int OID_FIM_DE_SEMANA_ANTERIOR = 122;
    public const int OID_FIM_DE_SEMANA_ANTERIOR_EXCETO_DOMINGO = 123;
    public const int OID_FERIADO_PROXIMO_DIA_UTIL = 131;
    public const int OID_FERIADO_DIA_ANTERIOR_UTIL = 132;

    public DbSet<Enterprise.Models.AcessoAplicativoDispositivo> AcessoAplicativoDispositivo { get; set; }
    public DbSet<DadosItemTributos> DadosItensTributos { get; set; }
    public DbSet<DadosNotaTributos> DadosNotasTributos { get; set; }
    public DbSet<DiaDiferente> DiasDiferentes { get; set; }
    public DbSet<ImportacaoXmlNfErro> ImportacaoXmlNfErros { get; set; }
    public DbSet<ImportacaoXmlNfPendencia> ImportacaoXmlNfPendencias { get; set; }
    public DbSet<ImportacaoXmlNfPendenciaDetalhe> ImportacaoXmlNfPendenciaDetalhes { get; set; }

    public EnterpriseDBContext() { }

    public EnterpriseDBContext(DbContextOptions<EnterpriseDBContext> options) : base(options) { }

    /// <summary>True when the setting BANCO_DADOS_PROVEDOR asks for PostgreSQL.</summary>
    public static bool UsaPostgreSQL =>
        string.Equals(Environment.GetEnvironmentVariable("BANCO_DADOS_PROVEDOR")?.Trim(), "PostgreSQL", StringComparison.OrdinalIgnoreCase);

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (optionsBuilder.IsConfigured)
            return;

        var conexao = Environment.GetEnvironmentVariable("BANCO_DADOS_CONEXAO");
        if (UsaPostgreSQL)
            optionsBuilder.UseNpgsql(conexao);
        else
            optionsBuilder.UseSqlServer(conexao);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Models/Configuration and ModelsConfiguration.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(EnterpriseDBContext).Assembly);

        if (Database.IsNpgsql())
            _AjustarParaPostgreSQL(modelBuilder);
    }

    /// <summary>
    /// Given SQL text names tables and columns unquoted, which PostgreSQL folds to lower case, so
    /// every name in the model is lower-cased. SQL Server's datetime and GETDATE() are mapped.
    /// </summary>
    private static void _AjustarParaPostgreSQL(ModelBuilder modelBuilder)
    {
        foreach (var entidade in modelBuilder.Model.GetEntityTypes())
        {
            if (entidade.GetTableName() != null)
                entidade.SetTableName(entidade.GetTableName().ToLowerInvariant());
            if (entidade.GetSchema() != null)
                entidade.SetSchema(entidade.GetSchema().ToLowerInvariant());

            foreach (var propriedade in entidade.GetDeclaredProperties())
            {
                propriedade.SetColumnName(propriedade.GetColumnName().ToLowerInvariant());

                // SQL Server's datetime (no time zone) has no PostgreSQL type of that name.
                if ((Nullable.GetUnderlyingType(propriedade.ClrType) ?? propriedade.ClrType) == typeof(DateTime))
                    propriedade.SetColumnType("timestamp without time zone");

                if (string.Equals(propriedade.GetDefaultValueSql(), "GETDATE()", StringComparison.OrdinalIgnoreCase))
                    propriedade.SetDefaultValueSql("CURRENT_TIMESTAMP");
            }
        }

        foreach (var entidade in modelBuilder.Model.GetEntityTypes())
        {
            // A key named here names it in every table of the hierarchy: leave the default
            // (built from the lower-case table) when derived types have tables of their own.
            if (entidade.GetDerivedTypes().All(d => d.GetTableName() == entidade.GetTableName()))
                foreach (var chave in entidade.GetDeclaredKeys())
                    chave.SetName(chave.GetName()?.ToLowerInvariant());
            foreach (var chaveEstrangeira in entidade.GetDeclaredForeignKeys())
                chaveEstrangeira.SetConstraintName(chaveEstrangeira.GetConstraintName()?.ToLowerInvariant());
            foreach (var indice in entidade.GetDeclaredIndexes())
                indice.SetDatabaseName(indice.GetDatabaseName()?.ToLowerInvariant());
        }
    }

    private static readonly object _bloqueioEsquema = new();
    private static bool _esquemaVerificado;

    /// <summary>
    /// On PostgreSQL, creates the model's tables when the database has none, then runs
    /// db/postgresql.sql (the tables and views that only SQL text reads), when it ships beside
    /// the program. Does nothing on SQL Server, and only once per process.
    /// </summary>
    public static void CriarEsquemaPostgreSQL(EnterpriseDBContext dbContext)
    {
        lock (_bloqueioEsquema)
        {
            if (_esquemaVerificado || !dbContext.Database.IsNpgsql())
                return;

            var criou = dbContext.Database.EnsureCreated();
            var script = Path.Combine(AppContext.BaseDirectory, "db", "postgresql.sql");
            if (criou && File.Exists(script))
            {
                var conexao = dbContext.Database.GetDbConnection();
                dbContext.Database.OpenConnection();
                try
                {
                    using var comando = conexao.CreateCommand();
                    comando.CommandText = File.ReadAllText(script);
                    comando.ExecuteNonQuery();
                }
                finally
                {
                    dbContext.Database.CloseConnection();
                }
            }

            _esquemaVerificado = true;
        }
    }
}
