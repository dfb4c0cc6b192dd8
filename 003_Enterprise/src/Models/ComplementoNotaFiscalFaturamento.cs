/*
 * Maps COMPLNFFAT, the billing party data kept with a note under NUMORD, a key the caller assigns.
 * It stores the party's RazaoSocial, Cgc, TipoPessoa and InscricaoEstadual, an address split into
 * Endereco, Logradouro, Numero, Complemento, Bairro, Cep, Cidade and Estado, and a Celular. The
 * e-mail and WhatsApp notification choices are nullable, so an unset choice is distinct from
 * false.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Enterprise.Validacoes;

namespace Enterprise.Models;

[Table("COMPLNFFAT")]
public class ComplementoNotaFiscalFaturamento
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None), Column("NUMORD")]
    public int NumeroDeOrdem { get; set; }
    public string RazaoSocial { get; set; }
    public string Cgc { get; set; }
    public TipoPessoa TipoPessoa { get; set; }
    public string InscricaoEstadual { get; set; }
    public string Endereco { get; set; }
    public string Logradouro { get; set; }
    public string Numero { get; set; }
    public string Complemento { get; set; }
    public string Bairro { get; set; }
    public string Cep { get; set; }
    public string Cidade { get; set; }
    public string Estado { get; set; }
    public string Celular { get; set; }
    public bool? ReceberNotificacaoEmail { get; set; }
    public bool? ReceberNotificacaoWhatsapp { get; set; }
}
