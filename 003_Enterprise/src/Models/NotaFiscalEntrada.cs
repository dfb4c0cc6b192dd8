using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("NFENTRACAD")]
public class NotaFiscalEntrada
{
    [Key, Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    [Column("NUMNOTA")]
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    [Column("DTEMIS")]
    public DateTime? DataEmissao { get; set; }
    [Column("DTCHEG")]
    public DateTime? DataChegada { get; set; }
    [Column("FILIAL")]
    public string CodigoFilial { get; set; }
    [Column("CODFOR")]
    public int OidFornecedor { get; set; }
    public string TPO { get; set; }
    [Column("VALCONTAB")]
    public decimal ValorContabil { get; set; }
    public decimal ValorIsentoIcms { get; set; }
    public decimal ValorOutrosIcms { get; set; }
    public decimal ValorISS { get; set; }
    public decimal BaseCalculoISS { get; set; }
    public string EspecieDocumento { get; set; }
    [Column("EST")]
    public string Estado { get; set; }
    public string ModeloNF { get; set; }
    public string CFOP { get; set; }
    public int CodigoNaturezaOperacao { get; set; }
    public bool? IntegracaoContaPagar { get; set; }
    public bool? IntegracaoLivroFiscal { get; set; }
    public bool? IntegracaoContabilidadeGeral { get; set; }
    public string IntegracaoEstoque { get; set; }
    [Column("ATUALIZ")]
    public bool? Atualizado { get; set; }
    public bool? CustoMedio { get; set; }
    public bool? Integrado { get; set; }
    [ForeignKey(nameof(ItemNotaFiscalEntrada.NumeroOrdem))]
    public List<ItemNotaFiscalEntrada> ItensNota { get; set; }
}
