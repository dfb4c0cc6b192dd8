/*
 * Records one pending XML invoice import: the note's number, series, model, access key, branch,
 * value and order number, plus the raw XML as text and as a file. ResolvidoEm is nullable, so a
 * row may have no resolution time.
 */
namespace Enterprise.Models;

public class ImportacaoXmlNfPendencia
{
    public int Id { get; set; }
    public string TipoNota { get; set; }
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    public DateTime DataImportacao { get; set; }
    public DateTime DataEmissao { get; set; }
    public string Finalidade { get; set; }
    public string CodigoFilial { get; set; }
    public string ModeloNF { get; set; }
    public string ChaveAcesso { get; set; }
    public decimal Valor { get; set; }
    public int NumeroOrdem { get; set; }
    public int EmitenteOid { get; set; }
    public int TpOOid { get; set; }
    public DateTime? ResolvidoEm { get; set; }
    public string TextoXml { get; set; }
    public string ArquivoXml { get; set; }
}
