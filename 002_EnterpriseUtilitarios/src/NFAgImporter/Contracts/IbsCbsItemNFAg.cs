/*
 * Per-item tax values from gIBSCBS. CST and cClassTrib are read from IBSCBS first and gIBSCBS
 * second, rates and amounts come from its gIBSUF, gIBSMun and gCBS subgroups, and missing tags
 * give null.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class IbsCbsItemNFAg
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? AliquotaIbsUf { get; init; }

    public decimal? ValorIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }

    public decimal? ValorIbsMunicipal { get; init; }

    public decimal? ValorIbsTotal { get; init; }

    public decimal? AliquotaCbs { get; init; }

    public decimal? ValorCbs { get; init; }
}
