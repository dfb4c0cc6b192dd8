/*
 * One item's ICMS group; Variante keeps the local name of the matched element whose CST and
 * amounts were read.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class IcmsNFAg
{
    public string? Variante { get; init; }

    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}
