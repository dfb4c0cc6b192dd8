/*
 * Immutable holder for the four values read from gCompraGov under ide; each stays null when its
 * tag is absent.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class CompraGovernamentalNFAg
{
    public string? TipoEnteGovernamental { get; init; }

    public decimal? PercentualRedutor { get; init; }

    public string? TipoOperacaoGovernamental { get; init; }

    public string? ReferenciaDocumentoAnterior { get; init; }
}
