/*
 * Standard text row in CADTEXTCAD keyed by the product code CODPRO, with an NBS code, fiscal
 * classification and first unit.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("CADTEXTCAD")]
public class TextoPadrao
{
    [Key, Column("CODPRO")]
    public string CodigoProduto { get; set; }
    public string CodigoNBS { get; set; }
    public string CodigoClassificacaoFiscal { get; set; }
    public string Unidade1 { get; set; }
}
