/*
 * Plain enums for HTTP verbs and a permit-or-deny action.
 */
namespace Enterprise.Web.Contratos;

public enum MetodoHttp
{
    GET,
    POST,
    PUT,
    DELETE
}

public enum Acao
{
    PERMITIR,
    NEGAR
}
