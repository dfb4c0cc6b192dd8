/*
 * Product master in PRODUTOCAD keyed by the string CODPRO. It holds a check digit, short
 * description, reference, three units, origin, fiscal classification and a Complemento navigation.
 * The two conversion factors are non-nullable decimals, while the supplier Oid may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("PRODUTOCAD")]
public class Produto
{
    [Key, Column("CODPRO")]
    public string Codigo { get; set; }
    [Column("DV")]
    public string DigitoVerificador { get; set; }
    [Column("DESCR")]
    public string DescricaoCurta { get; set; }
    public string Referencia { get; set; }
    [Column("UNID1")]
    public string Unidade1 { get; set; }
    [Column("UNID2")]
    public string Unidade2 { get; set; }
    [Column("UNID3")]
    public string Unidade3 { get; set; }
    [Column("FACONV")]
    public decimal FatorConversao { get; set; }
    [Column("FACONV3")]
    public decimal FatorConversao3 { get; set; }
    public string Origem { get; set; }
    public string CodigoClassificacaoFiscal { get; set; }
    [Column("CODFOR")]
    public int? OidFornecedor { get; set; }
    public ComplementoProduto Complemento { get; set; }
}
