using Enterprise.UseCases.Usuario;
using Enterprise.Web.Middleware;
using Enterprise.Web.SSR.Sessao;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

// Data layer: the context and one transaction context per request (src/DB).
builder.Services.AddDbContext<Enterprise.DB.EnterpriseDBContext>();
builder.Services.AddScoped<Enterprise.DB.TransactionContext.ITransactionContext, Enterprise.DB.TransactionContext.TransactionContext>();

// Signed-in user: "Authorization: Bearer <token>" -> UsuarioLogado (never null), via the sign-in stand-in (stubs/).
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IObterDadosUsuarioPorToken, ObterDadosUsuarioPorTokenArquivo>();
builder.Services.AddScoped(sp => sp.GetRequiredService<IObterDadosUsuarioPorToken>().Executar(
    sp.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.Headers.Authorization.ToString().Replace("Bearer ", "")));

// /logs pages: sessions live between requests.
builder.Services.AddSingleton<IControleTokenSessaoParaLogs, ControleTokenSessaoParaLogs>();

var app = builder.Build();

// On PostgreSQL, an empty database gets its tables at start.
using (var escopo = app.Services.CreateScope())
    Enterprise.DB.EnterpriseDBContext.CriarEsquemaPostgreSQL(escopo.ServiceProvider.GetRequiredService<Enterprise.DB.EnterpriseDBContext>());

app.UseLogErrorRequestsMiddleware();
app.UseRouting();
app.UseSession();
app.UseEtlAssinaturaMiddleware();
app.MapControllers();
app.Run();
