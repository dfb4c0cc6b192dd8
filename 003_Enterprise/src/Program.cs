var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddSession();

// Data layer: the context and one transaction context per request (src/DB).
builder.Services.AddDbContext<Enterprise.DB.EnterpriseDBContext>();
builder.Services.AddScoped<Enterprise.DB.TransactionContext.ITransactionContext, Enterprise.DB.TransactionContext.TransactionContext>();

var app = builder.Build();

// On PostgreSQL, an empty database gets its tables at start.
using (var escopo = app.Services.CreateScope())
    Enterprise.DB.EnterpriseDBContext.CriarEsquemaPostgreSQL(escopo.ServiceProvider.GetRequiredService<Enterprise.DB.EnterpriseDBContext>());

app.UseSession();
app.MapControllers();
app.Run();
