/*
 * Request data: target record ID, new situation, optional description, acting user.
 */
namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

public record AlterarAcessoAplicativoDispositivoInput
{
    public int? ID { get; set; }
    public string Situacao { get; set; }
    public string Descricao { get; set; }
    public int UsuarioOid { get; set; }
}
