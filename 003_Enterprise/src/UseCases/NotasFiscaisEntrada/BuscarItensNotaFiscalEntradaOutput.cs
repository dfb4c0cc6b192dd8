/*
 * An item of an incoming invoice as returned by the item search: product code, descriptions,
 * invoiced quantity, and nullable checked and divergent quantities.
 */
namespace Enterprise.UseCases.NotasFiscaisEntrada;

public record BuscarItensNotaFiscalEntradaOutput
{
    public string? CodigoProduto { get; set; }
    public string? DescricaoCurta { get; set; }
    public string? DescricaoLonga { get; set; }
    public decimal QuantNotaFiscal { get; set; }
    public decimal? QuantidadeConferida { get; set; }
    public decimal? QuantidadeDivergente { get; set; }
    public bool? ConfereProduto { get; set; }
}
