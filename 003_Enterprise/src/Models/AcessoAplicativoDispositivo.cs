/*
 * Records one device's access to an application: device id and model, a description, a Situacao
 * string, a Hash, and who created and last updated it, and when.
 */
namespace Enterprise.Models;

public class AcessoAplicativoDispositivo
{
    public int ID { get; set; }
    public int OidAplicativo { get; set; }
    public string IDDispositivo { get; set; }
    public string ModeloDispositivo { get; set; }
    public string Descricao { get; set; }
    public string Situacao { get; set; }
    public DateTime CriadoEm { get; set; }
    public DateTime AtualizadoEm { get; set; }
    public int CriadoPor { get; set; }
    public int AtualizadoPor { get; set; }
    public string Hash { get; set; }
}
