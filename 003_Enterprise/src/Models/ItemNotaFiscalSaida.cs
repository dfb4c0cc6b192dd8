/*
 * One line of an exit note in ITNFSAICAD, keyed by NUMORD plus a string Item. It holds product,
 * branch, price and table price, quantity, unit, conversion factor and fiscal codes. Complemento
 * is unmapped, so it stays null after a query until the caller fills it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("ITNFSAICAD")]
[PrimaryKey(nameof(NumeroOrdem), nameof(Item))]
public class ItemNotaFiscalSaida
{
    [Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    public string Item { get; set; }
    [Column("CODPRO")]
    public string CodigoProduto { get; set; }
    public string DigitoVerificador { get; set; }
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    public DateTime? DataEmissao { get; set; }
    [Column("FILIAL")]
    public string CodigoFilial { get; set; }
    public decimal Preco { get; set; }
    public decimal PrecoVendaTabela { get; set; }
    [Column("QUANT")]
    public decimal Quantidade { get; set; }
    public string Unidade { get; set; }
    [Column("FACONV")]
    public decimal FatorConversao { get; set; }
    public bool EstoqueAtualizado { get; set; }
    /// <summary>
    /// Mapped to column CFO. The property name differs from the entry line's CFOP, so queries on
    /// exit lines must use this name.
    /// </summary>
    [Column("CFO")]
    public string CodigoFiscalOperacao { get; set; }
    public string CodigoMensagemTributaria { get; set; }
    public string Cst { get; set; }
    public string CodigoClassificacaoFiscal { get; set; }
    // Gravado à parte (tabela ItNFSaiComplemento, mesma chave NumeroOrdem + Item).
    [NotMapped]
    public ItemNotaFiscalSaidaComplemento Complemento { get; set; }
}
