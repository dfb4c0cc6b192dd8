/*
 * Note-level totals read from IBSCBSTot and its gIBS and gCBS groups; an absent group leaves its
 * values null.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class IbsCbsTotalNFAg
{
    public decimal? BaseCalculo { get; init; }

    public decimal? ValorIbsUf { get; init; }

    public decimal? ValorIbsMunicipal { get; init; }

    public decimal? ValorIbsTotal { get; init; }

    public decimal? ValorCbs { get; init; }
}
