/*
 * One line of an entry note, keyed by NumeroOrdem plus a string Item, with product, price,
 * quantity, total, conversion factor, unit and fiscal codes. No Table attribute is set, so the
 * table name comes from configuration or convention. Complemento is unmapped, so a query leaves it
 * null until the caller fills it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[PrimaryKey(nameof(NumeroOrdem), nameof(Item))]
public class ItemNotaFiscalEntrada
{
    public int NumeroOrdem { get; set; }
    public string Item { get; set; }
    public string CodigoProduto { get; set; }
    public string DigitoVerificador { get; set; }
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    public DateTime? DataChegada { get; set; }
    public string CodigoFilial { get; set; }
    public decimal Preco { get; set; }
    public decimal Quantidade { get; set; }
    public decimal PrecoTotal { get; set; }
    public decimal FatorConversao { get; set; }
    public string Unidade { get; set; }
    public bool EstoqueAtualizado { get; set; }
    public string CFOP { get; set; }
    public string CodigoMensagemTributaria { get; set; }
    public string Cst { get; set; }
    public string CodigoClassificacaoFiscal { get; set; }
    // Gravado à parte (tabela ItNFEntComplemento, mesma chave NumeroOrdem + Item).
    [NotMapped]
    public ItemNotaFiscalEntradaComplemento Complemento { get; set; }
}
