/*
 * Logs one failed note XML import: the note's number, series, emission date, purpose, filial,
 * model, access key and value, and the emitente and TPO Oids. It also keeps the processing time,
 * the message and details, the raw XML, the note type and a Resolvido flag.
 */
namespace Enterprise.Models;

public class ImportacaoXmlNfErro
{
    public int Id { get; set; }
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    public DateTime DataProcessamento { get; set; }
    public DateTime DataEmissao { get; set; }
    public string Finalidade { get; set; }
    public string Filial { get; set; }
    public string ModeloNF { get; set; }
    public string ChaveAcesso { get; set; }
    public string Mensagem { get; set; }
    public string Detalhes { get; set; }
    public decimal Valor { get; set; }
    public int EmitenteOid { get; set; }
    public int TpOOid { get; set; }
    public string ArquivoXml { get; set; }
    public bool Resolvido { get; set; }
    public string TipoNota { get; set; }
}
