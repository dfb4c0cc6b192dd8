using Microsoft.AspNetCore.Builder;

namespace Enterprise.Web.Middleware;

/// <summary>
/// Extensões para registro do middleware de assinatura ETL.
/// </summary>
public static class EtlAssinaturaMiddlewareExtensions
{
    /// <summary>
    /// Registers the ETL signature check in the pipeline. It must come before the endpoints it
    /// protects so it can reject requests first.
    /// </summary>
    public static IApplicationBuilder UseEtlAssinaturaMiddleware(this IApplicationBuilder app)
    {
        return app.UseMiddleware<EtlAssinaturaMiddleware>();
    }
}
