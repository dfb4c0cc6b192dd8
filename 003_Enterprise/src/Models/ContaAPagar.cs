/*
 * Payable row whose Oid the writer assigns, since database key generation is off. It holds code
 * and series, optional issue, arrival and due dates, and the destinatario, emitente, fornecedor
 * and TPO Oids. It also has a required amount, a barcode, and a situation given both as
 * SituacaoOid and as SituacaoPrevisao.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

public class ContaAPagar
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Oid { get; set; }
    public string Codigo { get; set; }
    public string Serie { get; set; }
    public DateTime? Emissao { get; set; }
    public DateTime? Chegada { get; set; }
    public DateTime? Vencimento { get; set; }
    public int DestinatarioOid { get; set; }
    public int EmitenteOid { get; set; }
    public int FornecedorOid { get; set; }
    public int TpoOid { get; set; }
    public decimal ValorNaMoeda1 { get; set; }
    public string CodigoBarra { get; set; }
    public int SituacaoOid { get; set; }
    public SituacaoPrevisao SituacaoPrevisao { get; set; }
}
