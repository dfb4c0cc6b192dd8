/*
 * Message attached to an Item through ItemOid: optional category, creator and reader Oids,
 * subject, text, contact and phone, creation and read times, an external access identifier, and
 * supplier, validity, payment form, freight, other expenses, Encerrado and draft fields.
 */
namespace Enterprise.Models;

public class HistoricoRecado
{
    public int ItemOid { get; set; }
    public int? CategoriaOid { get; set; }
    public int? CriadoPorOid { get; set; }
    public int? LidoPorOid { get; set; }
    public string Assunto { get; set; }
    public string Texto { get; set; }
    public string Contato { get; set; }
    public string TelefoneContato { get; set; }
    public DateTime? DataCriacao { get; set; }
    public DateTime? DataLeitura { get; set; }
    public int Oid { get; set; }
    public string IdentificadorAcessoExterno { get; set; }
    public int? FornecedorOid { get; set; }
    public DateTime? Validade { get; set; }
    public int? FormaDePagarOid { get; set; }
    public decimal? ValorFrete { get; set; }
    public decimal? ValorOutrasDespesas { get; set; }
    public int? Encerrado { get; set; }
    public string ObservacaoRascunho { get; set; }
    public Item Item { get; set; }
}
