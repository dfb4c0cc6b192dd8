using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("NFSAIDACAD")]
public class NotaFiscalSaida
{
    [Key, Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    [Column("NUMNOTA")]
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    [Column("DTEMIS")]
    public DateTime? DataEmissao { get; set; }
    [Column("DTCANCEL")]
    public DateTime? DataCancelamento { get; set; }
    [Column("FILIAL")]
    public string CodigoFilial { get; set; }
    [Column("CODCLIE")]
    public int CodigoCliente { get; set; }
    [Column("NUMPED")]
    public int NumeroPedido { get; set; }
    public string TPO { get; set; }
    [Column("VALCONTAB")]
    public decimal ValorContabil { get; set; }
    public decimal ValorIsentoIcms { get; set; }
    public string EspecieDocumento { get; set; }
    [Column("EST")]
    public string Estado { get; set; }
    public string ModeloNF { get; set; }
    public string Cfop { get; set; }
    public int CodigoNaturezaOperacao { get; set; }
    public bool? IntegracaoContabilidadeGeral { get; set; }
    public string IntegracaoEstoque { get; set; }
    [Column("ATUALIZ")]
    public bool? Atualizado { get; set; }
    [Column("FLAGEMIT")]
    public int FlagEmissao { get; set; }
    [ForeignKey(nameof(ItemNotaFiscalSaida.NumeroOrdem))]
    public List<ItemNotaFiscalSaida> ItensNota { get; set; }
    public ComplementoNotaFiscalSaida ComplementoNotaFiscalSaida { get; set; }
    public NotaEletronicaXml NotaEletronicaXml { get; set; }
}
