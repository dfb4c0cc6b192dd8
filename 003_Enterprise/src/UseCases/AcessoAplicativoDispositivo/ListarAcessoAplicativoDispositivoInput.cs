/*
 * Listing options for device access: paging, filter, inclusions, order, a creation range given as
 * strings, and narrowing by application, creator, device, description and situations. Every field
 * is nullable, so any may be omitted.
 */
namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

#region ListarAcessoAplicativoDispositivoInput
public record ListarAcessoAplicativoDispositivoInput
{
    public int? Pagina { get; set; }
    public int? TamanhoPagina { get; set; }
    public string? Filtro { get; set; }
    public string? Inclusoes { get; set; }
    public string? Ordem { get; set; }
    public string? CriadoDe { get; set; }
    public string? CriadoAte { get; set; }
    public int? OidAplicativo { get; set; }
    public int? CriadoPor { get; set; }
    public string? Dispositivo { get; set; }
    public string? Descricao { get; set; }
    public string? Situacoes { get; set; }
}
#endregion
