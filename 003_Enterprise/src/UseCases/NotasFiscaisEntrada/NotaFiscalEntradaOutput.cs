/*
 * An item of an incoming invoice with product code, descriptions and invoiced quantity, the
 * invoice unit, two further units and two conversion factors; the checked quantity and check flag
 * may be null.
 */
namespace Enterprise.UseCases.NotasFiscaisEntrada;

public record NotaFiscalEntradaOutput
{
    public string? CodigoProduto { get; set; }
    public string? DescricaoCurta { get; set; }
    public string? DescricaoLonga { get; set; }
    public decimal QuantNotaFiscal { get; set; }
    public decimal? QuantidadeConferida { get; set; }
    public string? UnidadeNota { get; set; }
    public string? Unidade2 { get; set; }
    public string? Unidade3 { get; set; }
    /// <summary>
    /// Both factors are non-nullable, so a factor that is never set reads as 0 rather than null.
    /// </summary>
    public decimal FatorConversao { get; set; }
    public decimal FatorConversao3 { get; set; }
    public bool? ConfereProduto { get; set; }
}
