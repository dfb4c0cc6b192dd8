using Microsoft.EntityFrameworkCore;

namespace Enterprise.DB;

public partial class EnterpriseDBContext
{
    /// <summary>The operation log, written by Enterprise.UseCases.LogOperacao.GravarLogOperacao.</summary>
    public DbSet<Models.RegistroLogOperacao> LogOperacoes { get; set; }
}
