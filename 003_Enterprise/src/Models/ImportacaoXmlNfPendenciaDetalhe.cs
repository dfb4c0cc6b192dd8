/*
 * One detail of an import pendency, tied to its header row through ImportacaoXmlNfPendenciaId. The
 * item number, the resolver and the resolution time are all nullable.
 */
namespace Enterprise.Models;

public class ImportacaoXmlNfPendenciaDetalhe
{
    public int Id { get; set; }
    public int ImportacaoXmlNfPendenciaId { get; set; }
    public string TipoPendencia { get; set; }
    public string Mensagem { get; set; }
    public string Informacao { get; set; }
    public string DadosInternos { get; set; }
    public string Solucao { get; set; }
    public int? ResolvidoPor { get; set; }
    public DateTime? ResolvidoEm { get; set; }
    public int? NumeroItem { get; set; }
}
