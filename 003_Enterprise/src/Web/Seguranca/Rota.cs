/*
 * Describes one access rule, made of a path regex, an HTTP method, a predicate over HttpContext
 * and an action, plus a print helper that formats the rule as text.
 */
using Enterprise.Web.Contratos;

using Microsoft.AspNetCore.Http;

namespace Enterprise.Web.Seguranca;

public record Regra
{
    public string? PathRegex { get; set; }
    public MetodoHttp Metodo { get; set; }
    public Func<HttpContext, bool>? Role { get; set; }
    public Acao Acao { get; set; }
}

public static class RegraExtenstions
{
    public static string print(this Regra regra)
    {
        // Expects Role to be set, and prints the predicate's method name rather than its result.
        return $"Metodo = {regra.Metodo}, PathRegex = {regra.PathRegex}, Acao = {regra.Acao}, Role = {regra.Role!.Method.Name}";
    }
}
